using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace ConnectOrderPrint
{
    /// <summary>
    /// A language offered by the server. The members are properties so a ComboBox can bind to
    /// name and code; strings maps each Croatian source text to its text in this language.
    /// </summary>
    public class ClientLanguage
    {
        public string code { get; set; }
        public string name { get; set; }
        public Dictionary<string, string> strings { get; set; }
    }

    /// <summary>
    /// The UI language. Croatian texts are their own keys, so Croatian needs no list; the other
    /// languages come from the server and are stored with Disk like the rest of the data.
    /// </summary>
    public static class L
    {
        const string Saved = "languages.dat";
        static string code = "hr";
        static Dictionary<string, string> strings = new Dictionary<string, string>();
        public static CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("hr");
        public static bool Rtl => Culture.TextInfo.IsRightToLeft;

        /// <summary>
        /// Setting the code also sets Culture (the invariant culture for a code .NET does not know)
        /// and takes that language's strings from the saved list.
        /// </summary>
        public static string Code
        {
            get { return code; }
            set
            {
                code = value;
                try { Culture = CultureInfo.GetCultureInfo(value); }
                catch (CultureNotFoundException) { Culture = CultureInfo.InvariantCulture; }
                var language = Disk.Load(Saved, new List<ClientLanguage>()).FirstOrDefault(l => l.code == value);
                strings = language?.strings ?? new Dictionary<string, string>();
            }
        }

        public static string T(string text)
        {
            string value;
            return text != null && strings.TryGetValue(text, out value) && !string.IsNullOrEmpty(value) ? value : text;
        }

        /// <summary>
        /// Until the server's list has been saved, the settings language is offered alone, so the
        /// settings dialog can still be saved.
        /// </summary>
        public static List<ClientLanguage> Languages(Settings s)
        {
            var saved = Disk.Load(Saved, new List<ClientLanguage>());
            return saved.Count > 0 ? saved : new List<ClientLanguage> { new ClientLanguage { code = s.Language, name = s.Language } };
        }

        public static void SaveLanguages(Settings s, List<ClientLanguage> languages)
        {
            if (languages == null) return;
            Disk.Save(Saved, languages);
            if (s.Language == code) Code = code;
        }

        /// <summary>
        /// A stored order sent in another language than the settings' is fetched again, so the
        /// receipt is printed in the chosen language.
        /// </summary>
        public static bool NeedsOrder(Order o, Settings s) => o == null || o.content_language != s.Language;

        /// <summary>
        /// Shows each item through T while the item itself stays the Croatian value that Settings
        /// stores and the code compares.
        /// </summary>
        public static void Choices(ComboBox box)
        {
            box.FormattingEnabled = true;
            box.Format += (sender, e) => e.Value = T(e.ListItem as string);
        }
    }
}

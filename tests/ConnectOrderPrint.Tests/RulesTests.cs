/*
 * Tests the core rules directly, without a window. Covered areas are OrderQueue transitions and
 * server calls, Disk storage and journal naming, Api checks against StubServer, Printing text and
 * wrapping, templates, page breaking, PDF structure, BrandImage choice, the L language helpers and
 * HistoryList wording. The Queue helper logs each server call as "action attempt [message]". It
 * answers through the given reply function, or with a granted "received" reply when none is given,
 * so tests compare the call log with the resulting entry states. L.Code is global, and tests that
 * change it set it back to "hr".
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ConnectOrderPrint;
using Xunit;

/// <summary>
/// The rules the jobs rest on: the print queue, storage, the API client, printing and receipts,
/// the UI language and the history's words.
/// </summary>
public class RulesTests
{
    /// <summary>
    /// The attempt is passed separately, so two attempts of one order can be built.
    /// </summary>
    static Job Job(int order, string attempt) => new Job { order_id = order, attempt = attempt, order = new Order { order_id = order } };
    /// <summary>
    /// The attempt is always the order number plus "-1"; order 3 gives "3-1".
    /// </summary>
    static Entry Entry(string state, int order = 1) => new Entry { State = state, Job = Job(order, order + "-1") };

    /// <summary>A queue whose server answers through reply and whose calls are logged.</summary>
    static OrderQueue Queue(List<Entry> entries, List<string> calls, Func<string, Job, Reply> reply = null) =>
        new OrderQueue(entries, () => { }, (action, job, message) => { calls.Add(action + " " + job.attempt + (message == null ? "" : " " + message)); return reply?.Invoke(action, job) ?? new Reply { granted = true, state = "received" }; });

    /// <summary>
    /// Accept returns how many jobs it added. The second call adds only 1-2, because 1-1 is already
    /// known, while a new attempt of the same order counts. New entries are appended as waiting.
    /// </summary>
    [Fact]
    public void QueueAcceptSkipsDuplicatesAndTakesNewAttempts()
    {
        var entries = new List<Entry>(); var queue = Queue(entries, new List<string>());
        Assert.Equal(2, queue.Accept(new[] { Job(1, "1-1"), Job(2, "2-1") }));
        Assert.Equal(1, queue.Accept(new[] { Job(1, "1-1"), Job(1, "1-2") }));
        Assert.Equal(new[] { "1-1 waiting", "2-1 waiting", "1-2 waiting" }, entries.Select(e => e.Job.attempt + " " + e.State));
    }

    /// <summary>
    /// The submitted entry gets its ack sent again and becomes confirmed. Each waiting entry is
    /// asked "received": obsolete becomes superseded (order 2), "printed" becomes uncertain (order
    /// 3), and "queued" stays waiting (order 4). The confirmed entry (order 5) causes no call.
    /// </summary>
    [Fact]
    public void QueueSyncRepeatsAckAndMarksServerStates()
    {
        var entries = new List<Entry> { Entry("submitted", 1), Entry("waiting", 2), Entry("waiting", 3), Entry("waiting", 4), Entry("confirmed", 5) };
        var calls = new List<string>();
        Queue(entries, calls, (action, job) => new Reply { obsolete = job.order_id == 2, state = job.order_id == 3 ? "printed" : "queued" }).Sync();
        Assert.Equal(new[] { "ack 1-1", "received 2-1", "received 3-1", "received 4-1" }, calls);
        Assert.Equal(new[] { "confirmed", "superseded", "uncertain", "waiting", "confirmed" }, entries.Select(e => e.State));
        Assert.Contains("printed", entries[2].Message);
    }

    /// <summary>
    /// Four cases are tested. Submitting a confirmed entry throws with no calls. A refused begin
    /// never runs the print. A print that throws reports the exception text as uncertain and
    /// rethrows. Success sends begin then ack and stores the returned path.
    /// </summary>
    [Fact]
    public void QueueSubmitGuardsEachStep()
    {
        var calls = new List<string>();
        var printed = Entry("confirmed");
        Assert.Throws<InvalidOperationException>(() => Queue(new List<Entry> { printed }, calls).Submit(printed, job => "never"));
        Assert.Empty(calls);

        var refused = Entry("waiting"); var printCalls = 0;
        Assert.ThrowsAny<Exception>(() => Queue(new List<Entry> { refused }, calls, (a, j) => new Reply { granted = false }).Submit(refused, job => { printCalls++; return null; }));
        Assert.Equal(0, printCalls);
        Assert.Equal("uncertain", refused.State);
        // The uncertain report carries the same message that was stored on the entry.
        Assert.Equal("uncertain 1-1 " + refused.Message, calls.Last());

        var failing = Entry("waiting"); calls.Clear();
        Assert.Throws<IOException>(() => Queue(new List<Entry> { failing }, calls).Submit(failing, job => { throw new IOException("paper jam"); }));
        Assert.Equal(new[] { "begin 1-1", "uncertain 1-1 paper jam" }, calls);
        Assert.Equal("uncertain", failing.State);

        var good = Entry("waiting"); calls.Clear(); string stateAtBegin = null;
        // The ?? keeps only the state seen at the first server call, the begin, which proves the
        // entry is set to printing before the server is asked.
        Queue(new List<Entry> { good }, calls, (a, j) => { stateAtBegin = stateAtBegin ?? good.State; return new Reply { granted = true }; }).Submit(good, job => "/tmp/x.pdf");
        Assert.Equal("printing", stateAtBegin);
        Assert.Equal(new[] { "begin 1-1", "ack 1-1" }, calls);
        Assert.Equal("confirmed", good.State);
        Assert.Equal("/tmp/x.pdf", good.OutputPath);
    }

    [Fact]
    public void RecoverInterruptedMarksOnlyPrintingEntries()
    {
        // Only the printing entry changes state; the waiting and submitted entries are left alone.
        var entries = new List<Entry> { Entry("printing"), Entry("waiting"), Entry("submitted") };
        OrderQueue.RecoverInterrupted(entries);
        Assert.Equal(new[] { "uncertain", "waiting", "submitted" }, entries.Select(e => e.State));
        Assert.Equal("Provjerite prethodni ispis prije ponavljanja.", entries[0].Message);
    }

    [Fact]
    public void DiskEncryptsKeepsBackupAndSeparatesJournals()
    {
        Harness.FreshDisk();
        // The second save keeps the first version as s.dat.bak, and the token never appears in the
        // saved bytes as plain UTF-8 text.
        Disk.Save("s.dat", new Settings { Token = "first-secret" });
        Disk.Save("s.dat", new Settings { Token = "second-secret" });
        Assert.Equal("second-secret", Disk.Load("s.dat", new Settings()).Token);
        Assert.Equal("first-secret", Disk.Load("s.dat.bak", new Settings()).Token);
        Assert.DoesNotContain("second-secret", Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(Disk.Root, "s.dat"))));
        // A missing file returns the default object passed in.
        Assert.Equal("fallback", Disk.Load("missing.dat", new Settings { Token = "fallback" }).Token);
        var a = new Settings { Url = "https://a.example/p", Token = "k" };
        // The journal name is "journal-", 24 uppercase hex characters, then ".dat". It is the same
        // for equal Url and Token and changes when either one changes.
        Assert.Matches("^journal-[0-9A-F]{24}\\.dat$", Disk.Journal(a));
        Assert.Equal(Disk.Journal(a), Disk.Journal(new Settings { Url = a.Url, Token = "k" }));
        Assert.NotEqual(Disk.Journal(a), Disk.Journal(new Settings { Url = a.Url, Token = "j" }));
        Assert.NotEqual(Disk.Journal(a), Disk.Journal(new Settings { Url = "https://b.example/p", Token = "k" }));
    }

    [Fact]
    public void ApiRefusesUnsafeSettingsBeforeConnecting()
    {
        Func<Settings, string> error = s => Assert.ThrowsAny<Exception>(() => new Api(s).Call("poll")).Message;
        // A URL with credentials, a query, a fragment, or no valid form gets the same address
        // error.
        foreach (var url in new[] { "https://user:pw@a.example/p", "https://a.example/p?x=1", "https://a.example/p#f", "not a url" })
            Assert.Equal("Provjerite API adresu i mrežnu vezu.", error(new Settings { Url = url, Token = "k" }));
        // Plain HTTP and a blank token each get their own message.
        Assert.StartsWith("HTTP je dopušten samo", error(new Settings { Url = "http://a.example/p", Token = "k" }));
        Assert.Equal("U postavkama provjerite ključ uređaja.", error(new Settings { Url = "https://a.example/p", Token = " " }));
    }

    [Fact]
    public void ApiDecodesPollAndReportsServerErrors()
    {
        // The messages below are in Croatian, so L.Code is set to "hr" first.
        L.Code = "hr";
        using (var server = new StubServer())
        {
            var api = new Api(server.Settings());
            var reply = api.Call("poll");
            Assert.Equal("Maslinovo ulje 0,5 l", reply.jobs.Single().order.items.Single().name);
            Assert.Equal("hr", reply.jobs[0].order.content_language);
            Assert.Equal(3, reply.client_statuses.Count);
            Assert.NotNull(reply.branding.vendor_logo.pos["576"]);
            // After BrandingRevision is set to the revision just received, the next poll returns
            // no branding.
            api.BrandingRevision = reply.branding.revision;
            Assert.Null(api.Call("poll").branding);
            var wrongKey = server.Settings(); wrongKey.Token = "wrong";
            // The wrong key gives the 401 message. A refused status change returns the server's
            // own text, and an unknown action gives a 400 message.
            Assert.Equal("Greška API 401. U postavkama provjerite ključ uređaja.", Assert.ThrowsAny<Exception>(() => new Api(wrongKey).Call("poll")).Message);
            Assert.Equal("Taj status nije dopušten.", Assert.ThrowsAny<Exception>(() => server.Call("change_status", new Job { order_id = 1001 }, "X", "O")).Message);
            Assert.StartsWith("Greška API 400.", Assert.ThrowsAny<Exception>(() => server.Call("dance")).Message);
        }
    }

    [Fact]
    public void WrapBreaksAtSpacesLinesAndWidth()
    {
        // Lines break at "\r\n", null becomes an empty line, and an unbroken "abcdefgh" is cut at
        // width 5 into "abcde" and "fgh". Units(58) is 5800 / 25.4 = 228.3 hundredths of an inch,
        // giving 228.
        Assert.Equal(new[] { "ab", "cd ef", "x", "y", "", "abcde", "fgh" }, Printing.Wrap(new[] { "ab cd ef", "x\r\ny", null, "abcdefgh" }, s => s.Length, 5));
        Assert.Equal(228, Printing.Units(58));
    }

    [Fact]
    public void ReceiptTextFollowsLanguageCulture()
    {
        Harness.FreshDisk();
        // A delivery of all zeros counts as no delivery time, so no "Termin" line is printed.
        var order = Printing.Sample(); order.delivery = "0000-00-00 00:00";
        Assert.Contains("UKUPNO: 15,50 EUR", Printing.Text(order));
        Assert.DoesNotContain("Termin", Printing.Text(order));
        order.delivery = "Sutra 12:00";
        Assert.Contains("Termin: Sutra 12:00", Printing.Text(order));
        // With "en" the total uses a decimal point; L.Code is reset to "hr" afterwards.
        L.Code = "en";
        Assert.Contains("UKUPNO: 15.50 EUR", Printing.Text(order));
        L.Code = "hr";
    }

    [Fact]
    public void TemplatesUseFixedSizesOrTheSettings()
    {
        // The 58 mm roll fixes the width at 58, takes its height from the settings, and is
        // thermal.
        var roll = ReceiptTemplate.For(new Settings { Paper = "58 mm", Height = 400 });
        Assert.Equal(new object[] { "58", 58f, 400f, true }, new object[] { roll.Id, roll.Width, roll.Height, roll.Thermal });
        // A4 ignores the width and height in the settings, giving 210 × 297, not thermal.
        var a4 = ReceiptTemplate.For(new Settings { Paper = "A4", Width = 80, Height = 100 });
        Assert.Equal(new object[] { 210f, 297f, false }, new object[] { a4.Width, a4.Height, a4.Thermal });
        // Custom paper takes width and margin from the settings; at width 120 it is not thermal,
        // while at width 90 it is.
        var custom = ReceiptTemplate.For(new Settings { Paper = "Prilagođeno", Width = 120, Height = 180, Margin = 7 });
        Assert.Equal(new object[] { "custom", 120f, 7f, false }, new object[] { custom.Id, custom.Width, custom.Margin, custom.Thermal });
        Assert.True(ReceiptTemplate.For(new Settings { Paper = "Prilagođeno", Width = 90 }).Thermal);
    }

    [Fact]
    public void LongReceiptBreaksPagesAndShortPaperIsRefused()
    {
        Harness.FreshDisk();
        var order = Printing.Sample();
        // Fifteen items on 80 mm paper with height 150 must spill onto more than one page.
        order.items = Enumerable.Range(1, 15).Select(i => new Item { name = "Artikl " + i, quantity = 1, price = i }).ToList();
        using (var receipt = new ReceiptRenderer(new Settings { Paper = "80 mm", Height = 150 }, order, null))
        {
            Assert.True(receipt.Pages.Count > 1);
            Assert.All(receipt.Pages, page => Assert.True(page.Height <= 150));
            // Page 2 starts with a continuation line, the last item is on some page, and the total
            // is on the last page.
            Assert.Contains(receipt.Pages[1].Ops, op => op.Text != null && op.Text.Contains("nastavak"));
            Assert.Contains(receipt.Pages.SelectMany(p => p.Ops), op => op.Text == "Artikl 15");
            Assert.Contains(receipt.Pages.Last().Ops, op => op.Text == "UKUPNO");
        }
        // 58 mm paper with height 100 and font size 24 is refused as too short.
        Assert.Equal("Papir je prekratak za ovaj predložak.", Assert.ThrowsAny<Exception>(() => new ReceiptRenderer(new Settings { Paper = "58 mm", Height = 100, FontSize = 24 }, order, null)).Message);
    }

    [Fact]
    public void PdfHasOnePageImageEachAndAValidXref()
    {
        Harness.FreshDisk();
        var path = Path.Combine(Harness.Temp(), "r.pdf");
        var order = Printing.Sample();
        order.items = Enumerable.Range(1, 15).Select(i => new Item { name = "Artikl " + i, quantity = 1, price = i }).ToList();
        using (var receipt = new ReceiptRenderer(new Settings { Paper = "80 mm", Height = 150 }, order, null))
        {
            ReceiptPdf.Save(path, receipt);
            // A second save to the same path throws IOException rather than overwriting the file.
            Assert.Throws<IOException>(() => ReceiptPdf.Save(path, receipt));
            var bytes = File.ReadAllBytes(path); var text = Encoding.GetEncoding("ISO-8859-1").GetString(bytes);
            Assert.StartsWith("%PDF-1.4\n", text);
            Assert.Contains("/Count " + receipt.Pages.Count + " ", text);
            Assert.Equal(receipt.Pages.Count, Regex.Matches(text, "/Subtype /Image").Count);
            // 80 mm is 226.772 points.
            Assert.Equal(receipt.Pages.Count, Regex.Matches(text, @"/MediaBox \[0 0 226\.772 ").Count);
            // The startxref value must point exactly at the word "xref".
            var start = int.Parse(Regex.Match(text, @"startxref\n(\d+)").Groups[1].Value);
            Assert.Equal("xref", text.Substring(start, 4));
            // Each in-use xref entry is a 10-digit offset, generation 00000 and the flag n. There
            // are 2 plus 3 per page (3 pages give 11), and entry i must point at object i + 1.
            var offsets = Regex.Matches(text.Substring(start), @"(\d{10}) 00000 n ").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToList();
            Assert.Equal(2 + receipt.Pages.Count * 3, offsets.Count);
            for (int i = 0; i < offsets.Count; i++) Assert.StartsWith((i + 1) + " 0 obj", text.Substring(offsets[i]));
        }
    }

    [Fact]
    public void ValidateRefusesMissingAndVirtualPrinters()
    {
        // Returns the exception message, or null when Validate accepts the settings.
        Func<Settings, bool, string> error = (s, automatic) => { try { Printing.Validate(s, automatic); return null; } catch (Exception e) { return e.Message; } };
        // An empty or unknown printer name gets the same message.
        Assert.Equal("Provjerite pisač i njegove postavke.", error(new Settings { Printer = "" }, false));
        Assert.Equal("Provjerite pisač i njegove postavke.", error(new Settings { Printer = "No Such Printer" }, false));
        Assert.Null(error(new Settings { Printer = Harness.Pdf }, true));
        Assert.Null(error(new Settings { Printer = "Receipt" }, true));
        // If the Office-PDF queue is missing, it is added through lpadmin with the CUPS-PDF
        // backend.
        if (!System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>().Contains("Office-PDF"))
            System.Diagnostics.Process.Start("lpadmin", "-p Office-PDF -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd").WaitForExit();
        // That virtual printer is refused for automatic printing but allowed for manual printing.
        Assert.StartsWith("Ovaj virtualni pisač zahtijeva ručni ispis.", error(new Settings { Printer = "Office-PDF" }, true));
        Assert.Null(error(new Settings { Printer = "Office-PDF" }, false));
    }

    [Fact]
    public void BrandImagePicksNearestPosWidthAndCapsSize()
    {
        // Builds a base64 PNG of the given size.
        Func<int, int, string> png = (w, h) => { using (var b = new Bitmap(w, h)) using (var m = new MemoryStream()) { b.Save(m, ImageFormat.Png); return Convert.ToBase64String(m.ToArray()); } };
        var image = new BrandImage { png = png(10, 10), pos = new Dictionary<string, string> { { "384", png(384, 10) }, { "576", png(576, 10) }, { "big", png(1, 1) } } };
        // A request for 512 gets the 576 image and 400 gets 384; without the pos flag, the plain
        // 10-pixel png is used.
        using (var near = image.Open(true, 512)) Assert.Equal(576, near.Width);
        using (var small = image.Open(true, 400)) Assert.Equal(384, small.Width);
        using (var plain = image.Open(false, 576)) Assert.Equal(10, plain.Width);
        // An empty BrandImage opens as null.
        Assert.Null(new BrandImage().Open());
        // 2,000,001 bytes is refused for size, and a 3000 × 2001 image is refused for its
        // dimensions.
        Assert.Equal("Slika je prevelika.", Assert.Throws<InvalidDataException>(() => new BrandImage { png = Convert.ToBase64String(new byte[2000001]) }.Open()).Message);
        Assert.Equal("Prevelike dimenzije slike.", Assert.Throws<InvalidDataException>(() => new BrandImage { png = png(3000, 2001) }.Open()).Message);
    }

    [Fact]
    public void LanguageFallsBackAndKeepsStoredChoices()
    {
        Harness.FreshDisk();
        var english = new Settings { Language = "en" };
        // With nothing stored, the language list is just the settings' language "en".
        Assert.Equal("en", L.Languages(english).Single().code);
        L.Code = "en";
        L.SaveLanguages(english, new List<ClientLanguage> { new ClientLanguage { code = "en", name = "English", strings = new Dictionary<string, string> { { "Isključeno", "Off" } } } });
        // Saving null keeps the list stored before it, so "Isključeno" still translates to "Off".
        L.SaveLanguages(english, null);
        Assert.Equal("Off", L.T("Isključeno"));
        // A string with no translation comes back unchanged.
        Assert.Equal("Jednom", L.T("Jednom"));
        Assert.Equal("English", L.Languages(new Settings()).Single().name);
        using (var box = new ComboBox())
        {
            // After Choices, the box shows translated text, while SelectedItem stays the original
            // Croatian value.
            box.Items.AddRange(new object[] { "Jednom", "Isključeno" }); L.Choices(box); box.SelectedIndex = 1;
            Assert.Equal("Off", box.GetItemText(box.SelectedItem));
            Assert.Equal("Isključeno", box.SelectedItem);
        }
        // An unknown code falls back to the invariant culture.
        L.Code = "zz-unknown";
        Assert.Equal(System.Globalization.CultureInfo.InvariantCulture, L.Culture);
        L.Code = "hr";
        // NeedsOrder is true for a null order or one whose content_language differs from the
        // settings' language, and false when they match.
        Assert.True(L.NeedsOrder(null, english));
        Assert.True(L.NeedsOrder(new Order { content_language = "hr" }, english));
        Assert.False(L.NeedsOrder(new Order { content_language = "en" }, english));
    }

    [Fact]
    public void HistoryWordsAndStatusColours()
    {
        L.Code = "hr";
        var states = new[] { "waiting", "printing", "submitted", "confirmed", "uncertain", "superseded" };
        // Each journal state maps to its own Croatian phrase.
        Assert.Equal(new[] { "Čeka ispis", "Ispis u tijeku", "Predano, čeka potvrdu", "Ispisano", "Za provjeru", "Zamijenjeno" },
            states.Select(s => HistoryList.PrintState(new Entry { State = s })));
        // An uncertain entry with a message gets ": " and the message appended.
        Assert.Equal("Za provjeru: Papir je zapeo", HistoryList.PrintState(new Entry { State = "uncertain", Message = "Papir je zapeo" }));
        // A valid #rrggbb colour is parsed; null, empty, missing "#", five digits or non-hex
        // characters all give the fallback 104, 122, 138.
        Assert.Equal(Color.FromArgb(0, 164, 138).ToArgb(), HistoryList.StatusColor(new Order { status_color = "#00a48a" }).ToArgb());
        foreach (var bad in new[] { null, "", "00a48a", "#00a48", "#zzzzzz" })
            Assert.Equal(Color.FromArgb(104, 122, 138).ToArgb(), HistoryList.StatusColor(new Order { status_color = bad }).ToArgb());
    }
}

/*
 * Drives MainForm and SettingsForm through their own buttons, menus, tray items and controls
 * against a StubServer. Results are checked in three places: the journal read back through
 * Harness.Journal, the PDFs in server.Pdfs, and labels or private fields read by name through
 * Harness.Field. Most tests call Harness.FreshDisk, open a window with Harness.Window, start a
 * check, and wait until the form's busy flag clears before asserting. Dialogs is used as a
 * disposable scope that collects message texts in Texts, and it can answer or act on dialogs
 * through Answer, OnMessage and OnForm.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ConnectOrderPrint;
using Xunit;

/// <summary>
/// The main window's jobs, through its own buttons and controls, against the server stand-in.
/// </summary>
public class MainFormTests
{
    /// <summary>
    /// Takes the first HistoryList anywhere in the form's control tree, so the tests rely on the
    /// window having exactly one.
    /// </summary>
    static HistoryList History(MainForm form) => Harness.All(form).OfType<HistoryList>().First();
    /// <summary>
    /// Status and Idle read the private "status" label and "busy" flag by field name, so renaming
    /// either field breaks every test that waits on them.
    /// </summary>
    static string Status(MainForm form) => Harness.Field<Label>(form, "status").Text;
    static bool Idle(MainForm form) => !Harness.Field<bool>(form, "busy");

    /// <summary>
    /// Clicking and then blocking until busy clears means assertions after CheckNow see a finished
    /// check, not one still running.
    /// </summary>
    static void CheckNow(MainForm form)
    {
        Harness.Click(form, "Provjeri sada");
        Harness.WaitFor(() => Idle(form));
    }

    /// <summary>
    /// Builds a waiting journal entry whose order id, attempt and customer text all come from the
    /// arguments. For example, 7 gives customer "Kupac 7", which the history test later finds on
    /// the order tab.
    /// </summary>
    static Entry Waiting(int order, string attempt) =>
        new Entry { State = "waiting", Time = "18.12.2026. 10:00:00", Job = new Job { order_id = order, attempt = attempt, order = new Order { order_id = order, customer = "Kupac " + order, status = "O", content_language = "hr", currency = "EUR" } } };

    /// <summary>
    /// The first check prints order 1001. The server then queues two attempts of order 1002. Only
    /// the later attempt is printed and the earlier one is marked superseded, so the folder ends
    /// with two PDFs.
    /// </summary>
    [Fact]
    public void CheckNowPrintsNewJobsAndMarksSupersededReprints()
    {
        Harness.FreshDisk();
        using (var server = new StubServer())
        using (var form = Harness.Window(server.Settings()))
        {
            CheckNow(form);
            Assert.Equal("confirmed", Harness.Journal(server.Settings()).Single().State);
            // The file name is Narudzba-, the order id, an 8-digit group and a 6-digit group, then
            // 8 lowercase hex characters.
            Assert.Matches(@"^Narudzba-1001-\d{8}-\d{6}-[0-9a-f]{8}\.pdf$", Path.GetFileName(Directory.GetFiles(server.Pdfs).Single()));
            Assert.Equal("Povezano", Harness.Field<Label>(form, "connection").Text);
            server.Queue(1002, "1002-1", 1002, "1002-2");
            CheckNow(form);
            // Each list row is reduced to "attempt state", so the order and the outcome of every
            // job are compared in one array.
            var states = History(form).Items.Cast<Entry>().Select(e => e.Job.attempt + " " + e.State).ToList();
            // Order 1002's rows come above 1001's, with the superseded attempt listed before the
            // attempt that replaced it.
            Assert.Equal(new[] { "1002-1 superseded", "1002-2 confirmed", "1001-1 confirmed" }, states);
            Assert.Equal(2, Directory.GetFiles(server.Pdfs).Length);
            Assert.Contains("Čeka ispis: 0", Status(form));
        }
    }

    [Fact]
    public void AutomaticPrintGoesToPrinterOnTemplatePaper()
    {
        Harness.FreshDisk();
        // The Receipt queue (stubs/printer.sh) writes each job as a PDF to ~/PDF.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "PDF");
        // Files already in ~/PDF are noted first, so only output written during this test is
        // considered below.
        var before = Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];
        using (var server = new StubServer())
        {
            var settings = server.Settings("Receipt"); settings.Paper = "58 mm";
            // The window is disposed as soon as the check ends; the printer output is awaited
            // afterwards, outside the form's lifetime.
            using (var form = Harness.Window(settings)) CheckNow(form);
            Assert.Equal("Predano Windows redu za ispis", Harness.Journal(settings).Single().Message);
            Assert.Equal("confirmed", Harness.Journal(settings).Single().State);
        }
        // The wait uses a longer limit of 60 and requires a non-empty file, because the queue may
        // create the file before it has written anything into it.
        Harness.WaitFor(() => Directory.Exists(folder) && Directory.GetFiles(folder).Except(before).Any(f => new FileInfo(f).Length > 0), 60);
        Thread.Sleep(1000);
        // ISO-8859-1 maps each byte to exactly one character, so the regex below works on the raw
        // PDF bytes.
        var pdf = System.Text.Encoding.GetEncoding("ISO-8859-1").GetString(File.ReadAllBytes(Directory.GetFiles(folder).Except(before).Single()));
        // 58 mm is 164 points.
        Assert.Matches(@"/MediaBox \[0 0 16[34](\.\d+)? ", pdf);
    }

    [Fact]
    public void SettingsChecksPresetsAndLanguages()
    {
        Harness.FreshDisk();
        // Installs a Windows Forms synchronization context on the test thread before the dialog is
        // built, because this test shows SettingsForm directly instead of going through
        // Harness.Window.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        using (var server = new StubServer())
        using (var dialogs = new Dialogs())
        {
            var start = server.Settings(); start.Language = "fr";
            using (var form = new SettingsForm(start))
            {
                form.Show();
                var combos = Harness.All(form).OfType<ComboBox>().ToList();
                // Both combos are found by their contents rather than by name: the language list
                // by DisplayMember "name", and the paper list by containing "A4".
                var language = combos.Single(c => c.DisplayMember == "name"); var paper = combos.Single(c => c.Items.Contains("A4"));
                // Each NumericUpDown is picked by its Maximum. The assertions below show that 400
                // is the width box and 1200 the height box; 30 is used as the margin box.
                Func<int, NumericUpDown> number = maximum => Harness.All(form).OfType<NumericUpDown>().Single(n => n.Maximum == maximum);
                var url = Harness.All(form).OfType<TextBox>().Single(t => t.Text == server.Url);
                var save = Harness.All(form).OfType<Button>().Single(b => b.Text == "Spremi postavke");
                // Opening with a key fetches the server's languages.
                Harness.WaitFor(() => language.Items.Count == 3);
                // Picking a paper preset fills width and height: A4 gives 210 × 297, and 58 mm
                // gives 58 × 250.
                paper.SelectedItem = "A4";
                Assert.Equal(new[] { 210m, 297m }, new[] { number(400).Value, number(1200).Value });
                paper.SelectedItem = "58 mm";
                Assert.Equal(new[] { 58m, 250m }, new[] { number(400).Value, number(1200).Value });
                save.PerformClick();
                // Margin 22 on 58 mm paper is refused as too large. Margin 4 passes, and the ftp
                // address then fails the HTTP or HTTPS check.
                language.SelectedIndex = 1; number(30).Value = 22; save.PerformClick();
                number(30).Value = 4; url.Text = "ftp://a.example/p"; save.PerformClick();
                Assert.Equal(new[] { "Odaberite jezik i osvježite popis jezika.", "Margine su prevelike za odabrani papir.", "Unesite HTTP ili HTTPS adresu." }, dialogs.Texts);
                url.Text = server.Url; save.PerformClick();
                Assert.Equal(DialogResult.OK, form.DialogResult);
                // The accepted value holds "en" (index 1 of the three fetched languages), width
                // 58, the "58 mm" preset and the Harness.Pdf printer.
                Assert.Equal(new object[] { "en", 58, "58 mm", Harness.Pdf }, new object[] { form.Value.Language, form.Value.Width, form.Value.Paper, form.Value.Printer });
            }
        }
    }

    /// <summary>
    /// An empty printer name in server.Settings("") leaves the fetched job waiting: no PDF is
    /// written, and the output label asks the user to check printing.
    /// </summary>
    [Fact]
    public void DownloadOnlyKeepsJobsWaiting()
    {
        Harness.FreshDisk();
        using (var server = new StubServer())
        using (var form = Harness.Window(server.Settings("")))
        {
            CheckNow(form);
            Assert.Equal("waiting", Harness.Journal(server.Settings("")).Single().State);
            Assert.Empty(Directory.GetFiles(server.Pdfs));
            Assert.Equal("● Provjerite ispis", Harness.Field<Label>(form, "outputState").Text);
        }
    }

    [Fact]
    public void FailedPrintBecomesUncertain()
    {
        Harness.FreshDisk();
        using (var server = new StubServer())
        {
            // A PDF folder that is a file cannot be created, so saving the receipt fails.
            var settings = server.Settings(); settings.PdfDirectory = server.Data;
            using (var form = Harness.Window(settings))
            {
                CheckNow(form);
                Assert.Equal("uncertain", Harness.Journal(settings).Single().State);
                Assert.Contains("Za provjeru: 1", Status(form));
                Assert.Equal("● Provjerite ispis", Harness.Field<Label>(form, "outputState").Text);
            }
            // The uncertain state was also reported to the server: asking it about attempt 1001-1
            // returns "uncertain".
            Assert.Equal("uncertain", server.Call("received", new Job { order_id = 1001, attempt = "1001-1" }).state);
        }
    }

    [Fact]
    public void StartAndStopDrivePolling()
    {
        Harness.FreshDisk();
        using (var server = new StubServer())
        using (var form = Harness.Window(server.Settings()))
        {
            Harness.Click(form, "Pokreni");
            // Start is checked through the private poll timer's Enabled flag, and polling is
            // proven by one PDF appearing without any click on the check button.
            Assert.True(Harness.Field<System.Windows.Forms.Timer>(form, "poll").Enabled);
            Harness.WaitFor(() => Directory.GetFiles(server.Pdfs).Length == 1 && Idle(form));
            Assert.StartsWith("Aktivno", Status(form));
            Harness.Click(form, "Zaustavi");
            Assert.False(Harness.Field<System.Windows.Forms.Timer>(form, "poll").Enabled);
            Assert.Equal("Zaustavljeno", Status(form));
        }
    }

    [Fact]
    public void AutoStartPollsAtLaunch()
    {
        Harness.FreshDisk();
        using (var server = new StubServer())
        {
            // With AutoStart set, the only trigger is opening the window, so a single PDF proves
            // polling began at launch.
            var settings = server.Settings(); settings.AutoStart = true;
            using (var form = Harness.Window(settings))
                Harness.WaitFor(() => Directory.GetFiles(server.Pdfs).Length == 1 && Idle(form));
        }
    }

    [Fact]
    public void HistoryShowsNewestFirstAndClickOpensOrderTab()
    {
        Harness.FreshDisk();
        var settings = new Settings();
        // Entries are saved in order 5, 9, 7 under the journal name for default settings, so the
        // list order checked below is not simply insertion order.
        Disk.Save(Disk.Journal(settings), new List<Entry> { Waiting(5, "5-1"), Waiting(9, "9-1"), Waiting(7, "7-1") });
        using (var form = Harness.Window(settings))
        {
            var history = History(form);
            Assert.Equal(new[] { 9, 7, 5 }, history.Items.Cast<Entry>().Select(e => e.Job.order_id));
            // OnMouseClick is protected, so it is called by reflection. Y = ItemHeight + 5 lands
            // in the second row, which is order 7 in the 9, 7, 5 list.
            typeof(HistoryList).GetMethod("OnMouseClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(history, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 20, history.ItemHeight + 5, 0) });
            var tabs = Harness.Field<TabControl>(form, "workspaceTabs");
            // The opened tab is named "order-" followed by the order id.
            Assert.Equal("order-7", tabs.SelectedTab.Name);
            Assert.Contains(Harness.All(tabs.SelectedTab).OfType<Label>(), l => l.Text == "Kupac 7");
            // The tab repeats the same print-state wording the list computes for that entry
            // through HistoryList.PrintState.
            Assert.Contains(Harness.All(tabs.SelectedTab).OfType<Label>(), l => l.Text.EndsWith(HistoryList.PrintState(history.Items[1] as Entry)));
        }
    }

    [Fact]
    public void OrderTabPrintsWaitingOrderThenConfirmedCopyAndCloses()
    {
        Harness.FreshDisk();
        using (var server = new StubServer())
        {
            var settings = server.Settings();
            // One waiting entry for order 1001 is saved before the window opens. Dialogs answers
            // Yes to every confirmation.
            Disk.Save(Disk.Journal(settings), new List<Entry> { Waiting(1001, "1001-1") });
            using (var form = Harness.Window(settings))
            using (var dialogs = new Dialogs { Answer = DialogResult.Yes })
            {
                Harness.Click(form, "Ponovni ispis");
                var tabs = Harness.Field<TabControl>(form, "workspaceTabs");
                // Reprint opens the order tab and loads the order from the server. The wait ends
                // when the customer's name label from that order appears.
                Harness.WaitFor(() => Idle(form) && Harness.All(tabs.SelectedTab).OfType<Label>().Any(l => l.Text == "Ana Horvat"));
                // The first print of a waiting order asks nothing and confirms the job, which
                // gives the first PDF.
                Harness.Click(tabs.SelectedTab, "Ispiši narudžbu");
                Harness.WaitFor(() => Idle(form));
                Assert.Equal("confirmed", Harness.Journal(settings).Single().State);
                // A poll tick while the copy's confirmation is open starts a check, here on a server
                // that is slow to answer, so the copy waits.
                Action<string> signal = name => System.Diagnostics.Process.Start("bash", "-c \"kill -" + name + " " + Harness.Field<System.Diagnostics.Process>(server, "process").Id + "\"").WaitForExit();
                var poll = Harness.Field<System.Windows.Forms.Timer>(form, "poll");
                // The hook clears itself so it runs only on the first message. It then freezes the
                // server and fires the protected Timer.OnTick by reflection, so a check starts at
                // once while the copy's confirmation is still open.
                dialogs.OnMessage = () => { dialogs.OnMessage = null; signal("STOP"); typeof(System.Windows.Forms.Timer).GetMethod("OnTick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(poll, new object[] { EventArgs.Empty }); };
                Harness.Click(tabs.SelectedTab, "Ispiši narudžbu");
                // The two texts are the copy confirmation and the "wait for the current task"
                // refusal, which the running check causes.
                Harness.WaitFor(() => dialogs.Texts.Count == 2);
                signal("CONT");
                Harness.WaitFor(() => Idle(form));
                // Once the check finishes, the count is still one PDF, which shows the refused
                // copy was never written.
                Assert.Single(Directory.GetFiles(server.Pdfs));
                Harness.Click(tabs.SelectedTab, "Ispiši narudžbu");
                // The third click repeats the confirmation, and with no check running the copy is
                // saved as a second PDF.
                Harness.WaitFor(() => Idle(form) && Directory.GetFiles(server.Pdfs).Length == 2);
                Assert.Equal(new[] { "Ova radnja može ispisati dodatnu kopiju. Nastaviti?", "Pričekajte završetak trenutnog zadatka.", "Ova radnja može ispisati dodatnu kopiju. Nastaviti?" }, dialogs.Texts);
                Assert.StartsWith("Ručno spremljena PDF kopija", Harness.Journal(settings).Single().Message);
                Harness.Click(tabs.SelectedTab, "Zatvori tab");
                // Closing the order tab leaves only the one tab that was there before it opened.
                Assert.Equal(1, tabs.TabCount);
            }
        }
    }

    [Fact]
    public void StatusMenuChangesStatusAndShowsConflict()
    {
        Harness.FreshDisk();
        using (var server = new StubServer())
        using (var form = Harness.Window(server.Settings()))
        using (var dialogs = new Dialogs())
        {
            CheckNow(form);
            Harness.Click(form, "Ponovni ispis");
            Harness.WaitFor(() => Idle(form));
            // The status button is found by its control name, and its menu holds the three client
            // statuses returned by the server.
            var button = (SoftButton)form.Controls.Find("change_order_status", true).Single();
            button.PerformClick();
            Assert.Equal(new[] { "Otvoreno", "U pripremi", "Završeno" }, button.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text));
            button.ContextMenuStrip.Items[1].PerformClick();
            Harness.WaitFor(() => Idle(form) && button.Text == "U pripremi");
            // Choosing index 1 changes both the button's text and its background to #f08c00.
            Assert.Equal(ColorTranslator.FromHtml("#f08c00").ToArgb(), button.BackColor.ToArgb());
            // Changes the order's status on the server directly, so the window's idea of the
            // status is now out of date.
            server.Call("change_status", new Job { order_id = 1001 }, "C", "P");
            // A change based on that old status gets a conflict message, and the button keeps the
            // status it last showed.
            button.PerformClick(); button.ContextMenuStrip.Items[0].PerformClick();
            Harness.WaitFor(() => Idle(form) && dialogs.Texts.Count == 1);
            Assert.StartsWith("Status narudžbe je u međuvremenu promijenjen.", dialogs.Texts[0]);
            Assert.Equal("U pripremi", button.Text);
        }
    }

    [Fact]
    public void TestPrintSavesSampleReceipt()
    {
        Harness.FreshDisk();
        using (var server = new StubServer())
        using (var form = Harness.Window(server.Settings()))
        using (var dialogs = new Dialogs())
        {
            string shown = null;
            // The handler reads the dialog's only text box, prints the test page, and closes the
            // dialog, all while the click below is still running.
            dialogs.OnForm = dialog =>
            {
                shown = Harness.All(dialog).OfType<TextBox>().Single().Text;
                Harness.Button(dialog, "Ispiši probnu stranicu").PerformClick();
                dialog.Close();
            };
            Harness.Click(form, "Probni ispis");
            // 15,50 is the sample order's total written with a comma decimal separator, matching
            // Printing.Text for the sample under "hr".
            Assert.Contains("15,50", shown);
            Assert.StartsWith("Probni ispis je dovršen.", dialogs.Texts.Single());
            // The sample receipt's PDF name uses order id 0.
            Assert.StartsWith("Narudzba-0-", Path.GetFileName(Directory.GetFiles(server.Pdfs).Single()));
        }
    }

    [Fact]
    public void SoundButtonsPlayAndStop()
    {
        Harness.FreshDisk();
        using (var form = Harness.Window(new Settings()))
        using (var dialogs = new Dialogs())
        {
            Harness.Click(form, "Testiraj zvuk");
            Harness.Click(form, "Zaustavi zvuk");
            // The test passes if playing and stopping the sound raise no dialog.
            Assert.Empty(dialogs.Texts);
        }
    }

    [Fact]
    public void SettingsLanguageChangeRebuildsWindow()
    {
        Harness.FreshDisk();
        using (var server = new StubServer())
        using (var form = Harness.Window(server.Settings()))
        using (var dialogs = new Dialogs())
        {
            dialogs.OnForm = dialog =>
            {
                // The language combo is the first one whose first item is a ClientLanguage. The
                // handler waits for the server's three languages before choosing "en".
                var language = Harness.All(dialog).OfType<ComboBox>().First(c => c.Items.Count > 0 && c.Items[0] is ClientLanguage);
                Harness.WaitFor(() => language.Items.Count == 3);
                language.SelectedItem = language.Items.Cast<ClientLanguage>().Single(l => l.code == "en");
                Harness.All(dialog).OfType<Button>().Single(b => b.Text == "Spremi postavke").PerformClick();
            };
            Harness.Click(form, "Postavke");
            // The window is rebuilt in English, which shows as a "Start" SoftButton, and "en" is
            // stored in settings.dat.
            Harness.WaitFor(() => Harness.All(form).OfType<SoftButton>().Any(b => b.Text == "Start"));
            Assert.Equal("en", Disk.Load("settings.dat", new Settings()).Language);
            Assert.Empty(dialogs.Texts);
        }
    }

    [Fact]
    public void AboutQuitAndTrayMenu()
    {
        Harness.FreshDisk();
        using (var form = Harness.Window(new Settings()))
        using (var dialogs = new Dialogs())
        {
            Harness.Click(form, "O aplikaciji");
            // The About text begins with the program name and a version.
            Assert.StartsWith("Connect Order Print 1.5.9", dialogs.Texts.Single());
            var tray = Harness.Field<NotifyIcon>(form, "tray").ContextMenuStrip;
            Assert.Equal(new[] { "Otvori", "Zaustavi", "Izlaz" }, tray.Items.Cast<ToolStripItem>().Select(i => i.Text));
            tray.Items[2].PerformClick();
            // Both exit paths are accepted whether they dispose the form or only hide it.
            Assert.True(form.IsDisposed || !form.Visible);
        }
        using (var form = Harness.Window(new Settings()))
        {
            Harness.Click(form, "Izlaz");
            Assert.True(form.IsDisposed || !form.Visible);
        }
    }

    [Fact]
    public void ClosingWaitsForRunningCheck()
    {
        Harness.FreshDisk();
        using (var server = new StubServer())
        using (var form = Harness.Window(server.Settings()))
        {
            // Unlike CheckNow, this does not wait, so Close lands while the check is still
            // running.
            Harness.Click(form, "Provjeri sada");
            form.Close();
            // The close is held back: the window stays visible and the status shows it will close
            // when the current task ends.
            Assert.True(form.Visible);
            Assert.Equal("Zatvaranje nakon završetka trenutnog zadatka…", Status(form));
            Harness.WaitFor(() => form.IsDisposed || !form.Visible);
            // The poll finished and its job was kept; the stop that closing asks for left it unprinted.
            Assert.Equal("waiting", Harness.Journal(server.Settings()).Single().State);
        }
    }

    [Fact]
    public void JournalKeepsEntriesAndMarksInterruptedPrintUncertain()
    {
        Harness.FreshDisk();
        // Journals are stored per settings. Token "a" holds an interrupted "printing" entry for
        // order 3 and a waiting one for order 4.
        var settings = new Settings { Token = "a" };
        var interrupted = Waiting(3, "3-1"); interrupted.State = "printing";
        Disk.Save(Disk.Journal(settings), new List<Entry> { interrupted, Waiting(4, "4-1") });
        using (var form = Harness.Window(settings))
            Assert.Equal(new[] { "waiting", "uncertain" }, History(form).Items.Cast<Entry>().Select(e => e.State));
        // The saved journal keeps its stored order, with entry 3 written back as uncertain.
        Assert.Equal(new[] { "uncertain", "waiting" }, Harness.Journal(settings).Select(e => e.State));
        // A different token reads a separate, empty journal.
        Assert.Empty(Harness.Journal(new Settings { Token = "b" }));
    }

    [Fact]
    public void BrandingReachesSidebarBannerAndReceipts()
    {
        Harness.FreshDisk();
        using (var server = new StubServer())
        using (var form = Harness.Window(server.Settings()))
        {
            CheckNow(form);
            // After one check, the server's branding reaches the sidebar logo, the banner
            // background and the storefront label.
            Assert.NotNull(Harness.All(form).OfType<CompanyIdentity>().Single().Logo);
            Assert.NotNull(Harness.All(form).OfType<Banner>().Single().BackgroundImage);
            Assert.Equal("demo-trgovina.example • Tržnica Split", Harness.Field<Label>(form, "storefrontLabel").Text);
            using (var receipt = new ReceiptRenderer(server.Settings(), Printing.Sample(), Branding.Load(server.Settings())))
            {
                // Rendering the sample with the loaded branding puts exactly two images on the
                // first page.
                var images = receipt.Pages[0].Ops.Where(o => o.Image != null).ToList();
                Assert.Equal(2, images.Count);
                // The 80 mm template's 72 mm printable width is 575 dots, so the 576 POS images are used.
                Assert.Equal(576, images[0].Image.Width);
                // The first image is drawn above the second.
                Assert.True(images[0].Y < images[1].Y);
            }
        }
    }
}

/*
 * Runs the seller's order-printing console: it polls the marketplace server on a timer, stores
 * received jobs in a per-account journal on disk, submits waiting jobs to the printer or to PDF,
 * and shows the history and per-order tabs. Every network or print operation runs through the
 * shared busy flag, so only one check, print, status change or details refresh is active at a
 * time. Each of these operations sets busy and always ends in FinishOperation, which also
 * completes a close that was postponed. The awaits resume on the UI thread, so the flags and the
 * entries list are only touched from that thread and need no locking. The entries list is the
 * journal: changes to it are followed by SaveJournal.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ConnectOrderPrint
{
    public class MainForm : Form
    {
        /// <summary>
        /// Shared palette: Ink for primary text, Muted for secondary text and idle states, Green
        /// for primary buttons and healthy states.
        /// </summary>
        internal static readonly Color Ink = Color.FromArgb(18, 35, 50), Muted = Color.FromArgb(104, 122, 138), Green = Color.FromArgb(0, 164, 138);
        Settings cfg;
        List<Entry> entries;
        string journal;
        Branding branding;
        CompanyIdentity appLogo;
        Banner appBanner;
        /// <summary>
        /// Order tabs whose details refresh is running or queued; RefreshOrderDetails uses
        /// HashSet.Add returning false to reject a second refresh of the same tab.
        /// </summary>
        readonly HashSet<TabPage> detailsRefreshing = new HashSet<TabPage>();
        /// <summary>
        /// running means polling is enabled. busy marks the one active operation. stopRequested
        /// makes Check's print loop quit before the next entry. exitRequested records a close that
        /// was put off until the active operation ends.
        /// </summary>
        bool running, busy, stopRequested, exitRequested;
        int errors;
        string business = L.T("Vaš prodavatelj");
        /// <summary>
        /// Both are Windows Forms timers, so their Tick handlers run on the UI thread. poll drives
        /// automatic checks; clock ticks once a second only to refresh the banner clock.
        /// </summary>
        readonly Timer poll = new Timer(), clock = new Timer();
        Label connection, connectionDot, storefrontLabel, status, businessLabel, sloganLabel, printerLabel;
        Label serverState, serverAddress, outputState, outputName;
        readonly ToolTip connectionHints = new ToolTip();
        HistoryList history;
        NotifyIcon tray;
        TabControl workspaceTabs;
        /// <summary>
        /// Statuses the server allows staff to set, replaced on every successful poll. While it is
        /// empty, the status buttons stay disabled.
        /// </summary>
        List<ClientStatus> clientStatuses = new List<ClientStatus>();
        /// <summary>
        /// With preview true, nothing is read from or written to disk, the tray icon stays hidden
        /// and auto-start is skipped, so the form can be built with default settings only.
        /// </summary>
        public MainForm(bool preview = false)
        {
            cfg = preview ? new Settings() : Disk.Load("settings.dat", new Settings());
            branding = preview ? new Branding() : Branding.Load(cfg);
            L.Code = cfg.Language ?? "en";
            journal = Disk.Journal(cfg);
            entries = preview ? new List<Entry>() : Disk.Load(journal, new List<Entry>());
            // RecoverInterrupted runs on the loaded entries before anything reads them, and the
            // following save writes the recovered states back to disk.
            OrderQueue.RecoverInterrupted(entries);
            if (!preview) SaveJournal();
            Icon = ApplicationIcon.Value;
            Text = "Connect Order Print 1.5.9";
            // The window takes 1280×820 at most, capped to the screen's working area; on a
            // 1366×728 working area it opens at 1280×728.
            Size = new Size(Math.Min(1280, Screen.FromControl(this).WorkingArea.Width), Math.Min(820, Screen.FromControl(this).WorkingArea.Height));
            MinimumSize = new Size(960, 600);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 10F);
            BackColor = Color.FromArgb(241, 246, 249);
            ForeColor = Ink;
            AutoScaleMode = AutoScaleMode.Dpi;
            // Until the first check, show the business of the most recent order.
            if (string.IsNullOrEmpty(branding.company) && entries.Count > 0)
                branding.company = entries[entries.Count - 1].Job.order.company;
            // Build must come before RefreshHistory because it creates the history list that
            // RefreshHistory fills.
            Build(); RefreshHistory();
            // cfg.Interval is in seconds, so 30 becomes a 30000 ms poll interval. Timer ticks
            // start checks with manual set to false, so they stop printing as soon as polling has
            // been stopped.
            poll.Interval = cfg.Interval * 1000; poll.Tick += async (a, b) => await Check(false); clock.Interval = 1000; clock.Tick += (a, b) => UpdateClock(); clock.Start();
            tray = new NotifyIcon { Icon = ApplicationIcon.Value, Text = "Connect Order Print", Visible = !preview };
            var trayMenu = new ContextMenuStrip();
            // The tray menu item order (open, stop, exit) matters: Settings relabels these items
            // by index 0, 1 and 2 after a language change.
            trayMenu.Items.Add(L.T("Otvori"), null, (a, b) => { Show(); WindowState = FormWindowState.Normal; Activate(); });
            trayMenu.Items.Add(L.T("Zaustavi"), null, (a, b) => Stop());
            trayMenu.Items.Add(L.T("Izlaz"), null, (a, b) => Close());
            tray.ContextMenuStrip = trayMenu; tray.DoubleClick += (a, b) => { Show(); WindowState = FormWindowState.Normal; Activate(); };
            // Closing is cancelled while busy, and Stop keeps new work from starting;
            // FinishOperation later sees exitRequested and calls Close again, and this handler
            // then runs to the end.
            FormClosing += (a, b) =>
            {
                // Never abandon an open print job midway; the form closes once it finishes.
                if (busy) { b.Cancel = true; exitRequested = true; Stop(); status.Text = L.T("Zatvaranje nakon završetka trenutnog zadatka…"); return; }
                // The timers, the alert sound and the tray icon are shut down only on the real
                // close, so a cancelled close leaves them running until the job ends.
                poll.Stop(); clock.Stop(); NotificationAudio.Stop();
                tray.Visible = false; tray.Dispose();
                connectionHints.Dispose();
            };
            // Auto-start needs a non-blank token; without one the form opens stopped and waits for
            // the user to press start.
            if (!preview) Shown += async (a, b) => { if (cfg.AutoStart && !string.IsNullOrWhiteSpace(cfg.Token)) { Start(); await Check(false); } };
        }

        /// <summary>
        /// Builds a fill-docked, transparent label; sizes of 18 points and up are drawn bold, so 18
        /// is the boundary between heading and body text.
        /// </summary>
        static Label LabelAt(string text, int size, Color color) => new Label
        {
            Text = text, AutoSize = false, Font = new Font("Segoe UI", size, size >= 18 ? FontStyle.Bold : FontStyle.Regular),
            ForeColor = color, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft, Dock = DockStyle.Fill
        };

        /// <summary>
        /// Every button's action runs inside a try/catch that shows the exception message in a
        /// message box, so an exception thrown inside the handler is shown to the user instead of
        /// reaching the message loop.
        /// </summary>
        SoftButton ButtonAt(string text, Action action, bool primary = false)
        {
            var b = new SoftButton { Text = text, Height = 48, Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat,
                BackColor = primary ? Green : Color.White, ForeColor = primary ? Color.White : Ink, Cursor = Cursors.Hand,
                Margin = new Padding(6), Font = new Font("Segoe UI", 10, FontStyle.Bold) };
            b.FlatAppearance.BorderColor = Color.FromArgb(223, 232, 238);
            b.Click += (a, e) => { try { action(); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Connect Order Print"); } };
            return b;
        }

        /// <summary>
        /// Builds the whole control tree. It is called again after a language change, once all
        /// controls have been disposed, so every field it assigns is replaced at that point.
        /// </summary>
        void Build()
        {
            var shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
            shell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200)); shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            Controls.Add(shell);
            // The sidebar spans both shell rows, so it runs past the 28-pixel status bar row at
            // the bottom.
            var side = new SidebarPanel { Name = "sidebar", Dock = DockStyle.Fill, BackColor = Color.Transparent, Padding = new Padding(14, 12, 14, 12), ColumnCount = 1, RowCount = 9 };
            shell.Controls.Add(side, 0, 0); shell.SetRowSpan(side, 2);
            side.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Sidebar rows 0–5 have fixed heights: 105 for the logo, 42 for the name and slogan,
            // 90 for the connection box and 52 each for the three navigation buttons. Row 6 takes
            // the leftover height and stays empty, which pushes the footer (row 7, 68) and the
            // quit button (row 8, 52) to the bottom.
            foreach (var height in new float[] { 105, 42, 90, 52, 52, 52 }) side.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            side.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            side.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
            side.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));

            appLogo = new CompanyIdentity { Margin = Padding.Empty };
            side.Controls.Add(appLogo, 0, 0);
            businessLabel = LabelAt(business, 13, Color.White);
            businessLabel.TextAlign = ContentAlignment.BottomCenter; businessLabel.Margin = Padding.Empty; businessLabel.AutoEllipsis = true;
            var identity = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.Transparent, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
            identity.RowStyles.Add(new RowStyle(SizeType.Absolute, 24)); identity.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            identity.Controls.Add(businessLabel, 0, 0);
            sloganLabel = LabelAt("", 10, Color.FromArgb(169, 191, 205));
            sloganLabel.TextAlign = ContentAlignment.TopCenter; sloganLabel.Margin = Padding.Empty; sloganLabel.AutoEllipsis = true;
            identity.Controls.Add(sloganLabel, 0, 1);
            side.Controls.Add(identity, 0, 1);

            var stateBox = new TableLayoutPanel { BackColor = Color.Transparent, Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4, Margin = new Padding(5, 0, 5, 12) };
            stateBox.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 25)); stateBox.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Connection box rows: 12 for the divider, 32 for the dot and state, 23 for the
            // subtitle; the storefront list gets the rest of the height.
            foreach (var height in new float[] { 12, 32, 23 }) stateBox.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            stateBox.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var divider = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Color.FromArgb(60, 83, 98) };
            stateBox.Controls.Add(divider, 0, 0); stateBox.SetColumnSpan(divider, 2);
            connectionDot = LabelAt("●", 18, Color.FromArgb(119, 140, 151));
            stateBox.Controls.Add(connectionDot, 0, 1);
            connection = LabelAt(L.T("Nije povezano"), 11, Color.White);
            connection.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
            stateBox.Controls.Add(connection, 1, 1);
            stateBox.Controls.Add(LabelAt(L.T("Online naručivanje"), 10, Color.FromArgb(154, 175, 189)), 1, 2);
            storefrontLabel = LabelAt(L.T("Čeka povezivanje"), 9, Color.FromArgb(220, 230, 237));
            storefrontLabel.TextAlign = ContentAlignment.TopLeft; storefrontLabel.AutoEllipsis = true;
            stateBox.Controls.Add(storefrontLabel, 1, 3);
            side.Controls.Add(stateBox, 0, 2);
            var buttons = new[] { L.T("Nadzorna ploča"), L.T("Postavke"), L.T("O aplikaciji") };
            // The actions line up by index with the captions and glyphs: the dashboard button
            // reselects tab 0 and reloads the history, the second opens Settings, the third shows
            // the about box.
            var actions = new Action[] { () => { workspaceTabs.SelectedIndex = 0; RefreshHistory(); }, Settings,
                () => MessageBox.Show(this, "Connect Order Print 1.5.9\n" +
                    L.T("Samostalni Windows klijent za Connect Marketplace.") + "\n" +
                    L.T("Predano znači predaju u Windows red za ispis."), L.T("O aplikaciji")) };
            var glyphs = new[] { "⌂", "⚙", "ⓘ" };
            for (int i = 0; i < buttons.Length; i++)
            {
                // Only the first navigation button is built as primary, and the loop also gives it
                // the green background and bold font, so the dashboard always looks selected.
                var b = ButtonAt(buttons[i], actions[i], i == 0);
                b.Navigation = true; b.Glyph = glyphs[i];
                b.ForeColor = Color.White; b.BackColor = i == 0 ? Green : Color.FromArgb(44, 57, 66);
                b.Font = new Font("Segoe UI", 10, i == 0 ? FontStyle.Bold : FontStyle.Regular);
                // Buttons go into rows 3, 4 and 5, directly below the connection box.
                side.Controls.Add(b, 0, i + 3);
            }
            var sidebarFooter = new TableLayoutPanel { BackColor = Color.Transparent, Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = new Padding(6, 0, 6, 0) };
            sidebarFooter.RowStyles.Add(new RowStyle(SizeType.Absolute, 27));
            sidebarFooter.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            sidebarFooter.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var product = LabelAt("Connect Marketplace", 10, Color.White);
            product.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            sidebarFooter.Controls.Add(product, 0, 0);
            var productSubtitle = LabelAt("Multivendor & Multichannel Sales", 8, Color.FromArgb(169, 191, 205));
            productSubtitle.UseMnemonic = false;
            sidebarFooter.Controls.Add(productSubtitle, 0, 1);
            var merchantWebsite = new LinkLabel { Name = "merchantWebsite", Text = "Connect Marketplace Europe",
                Dock = DockStyle.Fill, Font = new Font("Segoe UI", 7F), LinkColor = Color.FromArgb(145, 217, 207),
                ActiveLinkColor = Color.White, VisitedLinkColor = Color.FromArgb(145, 217, 207), LinkBehavior = LinkBehavior.HoverUnderline };
            merchantWebsite.LinkClicked += (sender, args) => {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://merchants.example") { UseShellExecute = true }); }
                catch (Exception exception) { MessageBox.Show(this, exception.Message, L.T("Otvaranje stranice")); }
            };
            sidebarFooter.Controls.Add(merchantWebsite, 0, 2);
            side.Controls.Add(sidebarFooter, 0, 7);
            var quit = ButtonAt(L.T("Izlaz"), () => Close());
            quit.Navigation = true; quit.Glyph = "⏻"; quit.BackColor = ColorTranslator.FromHtml("#ed1d45"); quit.ForeColor = Color.White;
            side.Controls.Add(quit, 0, 8);

            // The dashboard splits 51/49 between the working column on the left and the history
            // list on the right.
            var content = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(10), Margin = Padding.Empty };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 51)); content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 49));
            workspaceTabs = new TabControl { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10) };
            var dashboardTab = new TabPage(L.T("Nadzorna ploča")); dashboardTab.Controls.Add(content); workspaceTabs.TabPages.Add(dashboardTab);
            shell.Controls.Add(workspaceTabs, 1, 0);
            var left = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
            // Left column rows: 128 for the banner, the flexible middle for the start/stop card,
            // 70 for the quick actions and 128 for the sound and connection cards.
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 128)); left.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 70)); left.RowStyles.Add(new RowStyle(SizeType.Absolute, 128));
            content.Controls.Add(left, 0, 0);
            // UpdateClock runs right after appBanner is set, so the time shows before the first
            // one-second tick.
            appBanner = new Banner { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 8, 14) }; UpdateClock();
            left.Controls.Add(appBanner, 0, 0);
            // ApplyBranding reads appLogo, businessLabel, sloganLabel, storefrontLabel and
            // appBanner, so it can only run once all of them have been created above.
            ApplyBranding();
            var ready = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(12), RowCount = 4, ColumnCount = 1, Margin = new Padding(0, 0, 8, 8) };
            ready.RowStyles.Add(new RowStyle(SizeType.Percent, 55)); ready.RowStyles.Add(new RowStyle(SizeType.Percent, 45)); ready.RowStyles.Add(new RowStyle(SizeType.Absolute, 65)); ready.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            var headline = LabelAt(L.T("Spremno za nove narudžbe"), 18, Ink); headline.TextAlign = ContentAlignment.BottomCenter; ready.Controls.Add(headline);
            var subtext = LabelAt(L.T("Narudžbe stižu i bez pisača.\nIspis na odabrani pisač ili automatski PDF."), 11, Muted); subtext.TextAlign = ContentAlignment.MiddleCenter; ready.Controls.Add(subtext);
            var buttonsRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            buttonsRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F)); buttonsRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            var startButton = ButtonAt(L.T("Pokreni"), () => Start(), true);
            startButton.Glyph = "play";
            buttonsRow.Controls.Add(startButton);
            var stopButton = ButtonAt(L.T("Zaustavi"), () => Stop(), false);
            stopButton.Glyph = "stop"; stopButton.ForeColor = ColorTranslator.FromHtml("#ed1d45");
            buttonsRow.Controls.Add(stopButton);
            ready.Controls.Add(buttonsRow);
            status = LabelAt(L.T("Zaustavljeno") + " • " + L.T("Postavke"), 10, Muted); status.TextAlign = ContentAlignment.MiddleCenter; ready.Controls.Add(status);
            left.Controls.Add(ready, 0, 1);
            var quickActions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3 };
            for (int i = 0; i < 3; i++) quickActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F));
            // A manual check passes true, so its print loop keeps going even when polling is
            // stopped; it still ends early if Stop is pressed during it.
            var checkButton = ButtonAt(L.T("Provjeri sada"), async () => await Check(true), false);
            checkButton.Glyph = "search"; checkButton.Subtitle = L.T("Nove narudžbe"); quickActions.Controls.Add(checkButton);
            var reprintButton = ButtonAt(L.T("Ponovni ispis"), () => ShowOrder(), false);
            reprintButton.Glyph = "printer"; reprintButton.Subtitle = L.T("Odaberi narudžbu"); quickActions.Controls.Add(reprintButton);
            var testPrintButton = ButtonAt(L.T("Probni ispis"), TestPrint, false);
            testPrintButton.Glyph = "document"; testPrintButton.Subtitle = L.T("Testna stranica"); quickActions.Controls.Add(testPrintButton);
            left.Controls.Add(quickActions, 0, 2);
            var stateRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            stateRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48)); stateRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52));
            var leftStateRow = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.White, Margin = new Padding(0, 0, 8, 0), Padding = new Padding(2), RowCount = 3 };
            leftStateRow.RowStyles.Add(new RowStyle(SizeType.Absolute, 18F)); leftStateRow.RowStyles.Add(new RowStyle(SizeType.Percent, 50F)); leftStateRow.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            leftStateRow.Controls.Add(LabelAt(L.T("Zvuk i obavijesti"), 12, Ink));
            var stopSound = ButtonAt(L.T("Zaustavi zvuk"), () => NotificationAudio.Stop(), false);
            stopSound.Margin = new Padding(2); stopSound.Glyph = "mute"; stopSound.IconColor = ColorTranslator.FromHtml("#ed1d45"); leftStateRow.Controls.Add(stopSound);
            var testSound = ButtonAt(L.T("Testiraj zvuk"), () => NotificationAudio.Play(false), false);
            testSound.Margin = new Padding(2); testSound.Glyph = "play"; testSound.IconColor = Green; leftStateRow.Controls.Add(testSound);
            stateRow.Controls.Add(leftStateRow, 0, 0);
            var rightStateRow = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(10), Margin = new Padding(0, 8, 8, 0), RowCount = 2, ColumnCount = 1 };
            rightStateRow.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F)); rightStateRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            rightStateRow.Controls.Add(LabelAt(L.T("Povezivanje i pisač"), 11, Ink), 0, 0);
            var connectionGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
            connectionGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); connectionGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            // ConnectionCard returns its state and description labels through out parameters,
            // which fills the fields that UpdateConnectionCards writes to.
            connectionGrid.Controls.Add(ConnectionCard(L.T("CM server"), out serverState, out serverAddress), 0, 0);
            connectionGrid.Controls.Add(ConnectionCard(L.T("Pisač / PDF"), out outputState, out outputName), 1, 0);
            rightStateRow.Controls.Add(connectionGrid, 0, 1);
            // This first call needs serverState, serverAddress, outputState and outputName, which
            // are only assigned by the two ConnectionCard calls above.
            stateRow.Controls.Add(rightStateRow, 1, 0); UpdateConnectionCards(false, null, null);
            left.Controls.Add(stateRow, 0, 3);
            var right = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(12), ColumnCount = 1, RowCount = 2 };
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 48)); right.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            right.Controls.Add(new HistoryHeading());
            // A click on a history row opens that entry's tab; the reprint button calls ShowOrder
            // with no argument and falls back to the selection.
            history = new HistoryList { Dock = DockStyle.Fill }; history.OrderClicked += e => ShowOrder(e);
            right.Controls.Add(history);
            content.Controls.Add(right, 1, 0);
            printerLabel = LabelAt(L.T("Pisač: ") + (string.IsNullOrEmpty(cfg.Printer) ? L.T("nije odabran") : cfg.Printer) + "  •  " + cfg.Paper + "  |  Connect Order Print 1.5.9", 9, Muted);
            shell.Controls.Add(printerLabel, 1, 1);
            UiStyle.Cards(this);
        }

        /// <summary>
        /// Card layout: a 21-pixel bold title, a 21-pixel state line and a description that fills
        /// the remaining height; long text is cut with an ellipsis, and the full text is left to
        /// the tooltips.
        /// </summary>
        TableLayoutPanel ConnectionCard(string title, out Label state, out Label description)
        {
            var card = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(241, 246, 249), Padding = new Padding(6), Margin = new Padding(2), ColumnCount = 1, RowCount = 3 };
            card.RowStyles.Add(new RowStyle(SizeType.Absolute, 21F)); card.RowStyles.Add(new RowStyle(SizeType.Absolute, 21F)); card.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            var label = LabelAt(title, 9, Ink); label.Font = new Font("Segoe UI", 9, FontStyle.Bold); card.Controls.Add(label, 0, 0);
            state = LabelAt("", 8, Muted); state.AutoEllipsis = true; card.Controls.Add(state, 0, 1);
            description = LabelAt("", 8, Muted); description.TextAlign = ContentAlignment.TopLeft; description.AutoEllipsis = true; card.Controls.Add(description, 0, 2);
            UiStyle.Round(card); return card;
        }

        /// <summary>
        /// Server card: connected is green; not connected with no issue is muted, meaning waiting;
        /// an issue text is red and also becomes the tooltip. Output card: printIssue wins over PDF
        /// mode, which wins over a chosen printer. For example, connected=false with serverIssue
        /// set to a timeout message shows the error state in red, and hovering shows that message.
        /// </summary>
        void UpdateConnectionCards(bool connected, string printIssue, string serverIssue)
        {
            serverState.Text = connected ? L.T("● Povezano") : serverIssue == null ? L.T("● Čeka vezu") : L.T("● Greška veze");
            serverState.ForeColor = connected ? Green : serverIssue == null ? Muted : ColorTranslator.FromHtml("#ed1d45");
            // Only the host part of the server URL is shown, so paths and query strings stay out
            // of the card; a missing or relative URL shows the not-set text.
            serverAddress.Text = Uri.TryCreate(cfg.Url, UriKind.Absolute, out var serverUrl) ? serverUrl.Host : L.T("URL nije postavljen");
            connectionHints.SetToolTip(serverAddress, serverIssue ?? serverAddress.Text);
            connectionHints.SetToolTip(serverState, serverIssue ?? (connected ? L.T("Uspješna komunikacija s CM serverom") : L.T("Čeka provjeru servera")));

            var isPdf = Printing.IsPdf(cfg);
            var isPrinter = !string.IsNullOrWhiteSpace(cfg.Printer);
            outputState.Text = printIssue != null ? L.T("● Provjerite ispis") : isPdf ? L.T("● PDF izlaz") : isPrinter ? L.T("● Odabran") : L.T("● Nije odabran");
            outputState.ForeColor = printIssue != null ? ColorTranslator.FromHtml("#ed1d45") : isPdf || isPrinter ? Green : Muted;
            outputName.Text = isPdf ? L.T("PDF datoteka") : isPrinter ? cfg.Printer : L.T("Odaberite u postavkama");
            connectionHints.SetToolTip(outputName, isPdf ? Printing.PdfFolder(cfg) : cfg.Printer);
            connectionHints.SetToolTip(outputState, printIssue ?? (isPdf ? L.T("Spremanje u PDF") : isPrinter ? L.T("Odabrani Windows pisač; fizička spremnost ovisi o upravljačkom programu") : L.T("Nije odabran pisač")));
        }
        void UpdateClock()
        {
            if (appBanner != null) appBanner.DisplayTime = DateTime.Now;
        }

        /// <summary>
        /// Pushes the current branding into the sidebar and the banner. The old logo and banner
        /// images are disposed before they are replaced, so repeated branding updates do not keep
        /// old bitmaps alive.
        /// </summary>
        void ApplyBranding()
        {
            business = branding.company ?? L.T("Vaš prodavatelj");
            appLogo.Logo?.Dispose();
            appLogo.Logo = branding.app_logo == null ? null : branding.app_logo.Open(false, 576);
            appLogo.Company = business;
            appLogo.Slogan = branding.slogan ?? "";
            appLogo.Invalidate();
            // The name and slogan labels are filled only when there is a logo image; without one
            // they stay empty, while the name and slogan are still passed to appLogo.
            businessLabel.Text = appLogo.Logo == null ? "" : business; businessLabel.Visible = true;
            sloganLabel.Text = appLogo.Logo == null ? "" : (branding.slogan ?? "");
            connectionHints.SetToolTip(sloganLabel, branding.slogan ?? "");
            connectionHints.SetToolTip(appLogo, branding.slogan ?? "");
            storefrontLabel.Text = string.IsNullOrEmpty(branding.storefronts) ? L.T("Čeka povezivanje") : branding.storefronts;
            appBanner.BackgroundImage?.Dispose();
            appBanner.BackgroundImage = branding.banner == null ? null : branding.banner.Open(false, 576);
            appBanner.Invalidate();
        }

        /// <summary>
        /// The single exit point for every operation that set busy. When a close was put off, Close
        /// is posted with BeginInvoke so it runs after the current handler and the await chain have
        /// unwound; the IsDisposed check keeps it from posting to a form that is already gone.
        /// </summary>
        void FinishOperation()
        {
            busy = false;
            RefreshHistory();
            if (exitRequested && !IsDisposed) BeginInvoke((Action)Close);
        }

        void SaveJournal() => Disk.Save(journal, entries);

        /// <summary>
        /// Also starts one check straight away without awaiting it, so the first poll does not wait
        /// a full interval.
        /// </summary>
        void Start() { running = true; poll.Start(); status.Text = L.T("Aktivno") + " • " + string.Format(L.T("Provjera svakih {0} s"), cfg.Interval); status.ForeColor = Green; _ = Check(false); }
        /// <summary>
        /// Stop cannot cut off a check that is already running; it only sets stopRequested, so
        /// Check's print loop ends before its next entry, and the status says so while busy.
        /// </summary>
        void Stop() { running = false; stopRequested = true; poll.Stop(); status.Text = busy ? L.T("Zaustavljanje nakon trenutnog zadatka…") : L.T("Zaustavljeno"); status.ForeColor = Muted; }
        /// <summary>
        /// Settings can only be changed while idle. Polling is stopped first and is not restarted
        /// afterwards, so after a change the user has to press start again.
        /// </summary>
        void Settings()
        {
            if (busy) { MessageBox.Show(L.T("Pričekajte završetak trenutnog zadatka.")); return; }
            Stop();
            using (var dialog = new SettingsForm(cfg))
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // The new account's journal is loaded and recovered before anything is
                    // committed, so cancelling or failing up to here leaves the current account
                    // untouched.
                    var newCfg = dialog.Value;
                    var newJournal = Disk.Journal(newCfg);
                    var account = Disk.Load(newJournal, new List<Entry>());
                    OrderQueue.RecoverInterrupted(account);
                    Disk.Save("settings.dat", newCfg);
                    var languageChanged = cfg.Language != newCfg.Language;
                    cfg = newCfg; L.Code = cfg.Language ?? "en";
                    UpdateConnectionCards(false, null, null);
                    connection.Text = L.T("Nije povezano"); connectionDot.ForeColor = Color.FromArgb(119, 140, 151);
                    // Tab 0 is the dashboard; every order tab refers to entries of the old
                    // journal, so all of them are removed and disposed.
                    while (workspaceTabs.TabPages.Count > 1) { var stale = workspaceTabs.TabPages[1]; workspaceTabs.TabPages.Remove(stale); stale.Dispose(); }
                    // Statuses belong to the previous account; clearing them disables status
                    // changes until the next successful poll.
                    clientStatuses.Clear();
                    branding = Branding.Load(cfg);
                    business = branding.company ?? L.T("Vaš prodavatelj");
                    ApplyBranding();
                    journal = newJournal; entries = account;
                    SaveJournal();
                    poll.Interval = cfg.Interval * 1000;
                    printerLabel.Text = L.T("Pisač: ") + (cfg.Printer == "" ? L.T("nije odabran") : cfg.Printer) + "  •  " + cfg.Paper;
                    if (languageChanged)
                    {
                        tray.ContextMenuStrip.Items[0].Text = L.T("Otvori"); tray.ContextMenuStrip.Items[1].Text = L.T("Zaustavi"); tray.ContextMenuStrip.Items[2].Text = L.T("Izlaz");
                        // A language change rebuilds the whole UI: every top-level control is
                        // removed and disposed, and Build recreates it, including the history list
                        // that is filled just below.
                        foreach (var control in Controls.Cast<Control>().ToArray()) { Controls.Remove(control); control.Dispose(); }
                        Build();
                    }
                    RefreshHistory();
                }
        }

        /// <summary>
        /// One polling cycle: sync the queue, poll, apply branding, statuses and new jobs, sync
        /// again, then submit waiting entries one by one. The busy guard makes overlapping ticks
        /// and clicks return at once instead of running two cycles.
        /// </summary>
        async Task Check(bool manual)
        {
            if (busy) return; busy = true; stopRequested = false;
            try {
                // The queue is built on the live entries list, so what Accept and Submit change
                // shows up directly in the history and the journal.
                var api = new Api(cfg); api.BrandingRevision = branding.revision; var queue = Queue(api);
                // Sync and every network or print call run on worker threads via Task.Run; the
                // code after each await runs again on the UI thread.
                await Task.Run(queue.Sync);
                Reply reply = await Task.Run(() => api.Call("poll"));
                L.SaveLanguages(cfg, reply.languages);
                // The change test runs before the fields are overwritten. For example, if
                // reply.branding is null and only storefronts differs, the result is true, the new
                // storefronts are kept, and the branding is saved and applied.
                var brandingChanged = reply.branding != null || branding.company != reply.company ||
                    branding.storefronts != reply.storefronts;
                if (reply.branding != null) branding = reply.branding;
                // A null company or storefronts in the reply keeps the stored value, so a short
                // reply does not blank the sidebar.
                branding.company = reply.company ?? branding.company;
                branding.storefronts = reply.storefronts ?? branding.storefronts;
                if (brandingChanged) { Branding.Save(cfg, branding); ApplyBranding(); }
                clientStatuses = reply.client_statuses ?? new List<ClientStatus>();
                // Accept returns how many jobs were added; only a count above zero sounds the
                // alert.
                int added = queue.Accept(reply.jobs ?? new List<Job>());
                // Status updates are applied to every journal entry with that order_id and are
                // saved once after the whole batch.
                if (reply.order_statuses != null) { foreach (var update in reply.order_statuses)
                    foreach (var entry in entries.Where(e => e.Job.order_id == update.order_id))
                    { entry.Job.order.status = update.status; entry.Job.order.status_color = update.status_color; entry.Job.order.status_name = update.status_name; }
                    SaveJournal(); }
                UpdateStatusButtons();
                RefreshHistory();
                // The alert plays only when cfg.Sound is not "Isključeno"; Play's argument is true
                // only when it is "Ponavljaj".
                if (added > 0 && cfg.Sound != "Isključeno") NotificationAudio.Play(cfg.Sound == "Ponavljaj");
                await Task.Run(queue.Sync);
                business = reply.company ?? business; businessLabel.Text = appLogo.Logo == null ? "" : business; connection.Text = L.T("Povezano"); connection.ForeColor = Color.White; connectionDot.ForeColor = Color.FromArgb(20, 207, 77);
                // A non-null result from AutomaticBlock skips printing for this cycle; the entries
                // stay waiting and the text is shown on the output card.
                var printIssue = Printing.AutomaticBlock(cfg);
                string queueIssue = null;
                // The loop works on a ToList copy of the waiting entries, so Submit can change
                // entry states without breaking the enumeration.
                if (printIssue == null) foreach (var entry in entries.Where(e => e.State == "waiting").ToList())
                {
                    // Checked before each entry: Stop ends the loop, and an automatic check also
                    // ends once polling is off, while a manual check goes on.
                    if (stopRequested || (!running && !manual)) break;
                    try {
                        // When L.NeedsOrder is true for the stored order, details are fetched and
                        // saved before submitting; a reply with no order counts as a failure for
                        // this entry.
                        if (L.NeedsOrder(entry.Job.order, cfg))
                        {
                            var details = await Task.Run(() => api.Call("order_details", entry.Job));
                            if (details.order == null) throw new Exception(L.T("Osvježite detalje narudžbe i pokušajte ponovno."));
                            entry.Job.order = details.order; SaveJournal();
                        }
                        await Task.Run(() => queue.Submit(entry, job => Printing.Submit(cfg, job)));
                    } catch (Exception rejected) { queueIssue = rejected.Message; break; }
                    RefreshHistory();
                }
                var waiting = entries.Count(e => e.State == "waiting"); var uncertain = entries.Count(e => e.State == "uncertain");
                status.Text = (running ? L.T("Aktivno") : L.T("Zaustavljeno")) + L.T(" • Čeka ispis: ") + waiting + L.T(" • Za provjeru: ") + uncertain;
                status.ForeColor = uncertain > 0 ? Color.DarkOrange : Green;
                // Output card issue order: a submit failure first, then the automatic-print block,
                // then a hint when entries need checking. With 2 waiting and 1 uncertain, the
                // status line reads with 2 and 1 in orange, and the card shows the hint.
                UpdateConnectionCards(true, queueIssue ?? printIssue ?? (uncertain > 0 ? L.T("Za provjeru ispisa pogledajte povijest narudžbi.") : null), null);
            } catch (Exception e) { errors++; connection.Text = L.T("Provjerite vezu"); connection.ForeColor = Color.White; connectionDot.ForeColor = Color.DarkOrange; UpdateConnectionCards(false, null, e.Message); status.Text = e.Message; status.ForeColor = Color.Firebrick; }
            finally { FinishOperation(); }
        }

        /// <summary>
        /// The queue shares the form's entries list, saves through SaveJournal and reports its
        /// actions to the server through the given Api.
        /// </summary>
        OrderQueue Queue(Api api) => new OrderQueue(entries, SaveJournal,
            (action, job, message) => api.Call(action, job, message));

        /// <summary>
        /// Rebuilds the list from the newest 500 entries by order_id. The selection is restored by
        /// object reference and the scroll position is clamped: with scroll 620 and 500 items,
        /// TopIndex becomes 499.
        /// </summary>
        void RefreshHistory()
        {
            var selected = history.SelectedItem as Entry;
            var scroll = history.TopIndex;
            history.BeginUpdate();
            history.Items.Clear();
            foreach (var entry in entries.OrderByDescending(e => e.Job.order_id).Take(500)) history.Items.Add(entry);
            // After an account switch the old entry object is no longer in the list, so nothing is
            // selected.
            if (selected != null && history.Items.Contains(selected)) history.SelectedItem = selected;
            if (history.Items.Count > 0) history.TopIndex = Math.Min(scroll, history.Items.Count - 1);
            history.EndUpdate();
            history.Invalidate();
        }

        /// <summary>
        /// Shows the sample order as text in a modal window; the button sends the same sample
        /// through Printing.Print with the current settings.
        /// </summary>
        void TestPrint()
        {
            using (var f = new Form { Text = L.T("Probni ispis"), Size = new Size(600, 650), StartPosition = FormStartPosition.CenterParent })
            {
                f.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, Text = Printing.Text(Printing.Sample()), ScrollBars = ScrollBars.Vertical });
                var print = ButtonAt(L.T("Ispiši probnu stranicu"), () => { Printing.Print(cfg, Printing.Sample(), false); MessageBox.Show(L.T("Probni ispis je dovršen. PDF se nalazi u mapi odabranoj u postavkama; ostali ispisi u Windows redu.")); });
                print.Dock = DockStyle.Bottom;
                f.Controls.Add(print);
                f.ShowDialog(this);
            }
        }

        /// <summary>
        /// Opens or refocuses the tab for an order. It silences the alert first. With no argument
        /// it uses the selected history row and then the first row, which is the newest order.
        /// </summary>
        void ShowOrder(Entry chosen = null)
        {
            NotificationAudio.Stop();
            if (history.Items.Count == 0) { MessageBox.Show(this, L.T("Još nema preuzetih narudžbi.")); return; }
            var entry = chosen ?? (history.SelectedItem as Entry) ?? (Entry)history.Items[0];
            var tabName = "order-" + entry.Job.order_id;
            // Reopening the same order reuses its existing tab, so an employee keeps
            // browsing in one place instead of accumulating duplicate order windows.
            if (workspaceTabs.TabPages.ContainsKey(tabName))
            {
                workspaceTabs.SelectedTab = workspaceTabs.TabPages[tabName];
                _ = RefreshOrderDetails(entry, workspaceTabs.SelectedTab);
                return;
            }
            // The tab is keyed by the order_id as its Name for the reuse check above; its Tag
            // holds the entry.
            var page = new TabPage(L.T("Narudžba #") + entry.Job.order_id) { Name = tabName, Tag = entry, BackColor = Color.White, Size = workspaceTabs.ClientSize };
            page.SuspendLayout();
            var header = new TableLayoutPanel { Dock = DockStyle.Top, Height = 66, ColumnCount = 2, Padding = new Padding(12) };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 43));
            header.Controls.Add(LabelAt(L.T("Narudžba #") + entry.Job.order_id, 20, Ink));
            // The button's own action is empty; the menu opens from the separate Click handler.
            // The Name and Tag let UpdateStatusButtons find the button and its entry.
            var statusButton = ButtonAt(L.T("Status"), () => { }, true);
            statusButton.Dropdown = true;
            statusButton.Name = "change_order_status"; statusButton.Tag = entry; statusButton.Font = new Font("Segoe UI", 11F, FontStyle.Regular); statusButton.Click += (s, e) => OpenStatusMenu(statusButton, entry); header.Controls.Add(statusButton);
            // Docking is laid out in reverse order of the Controls collection, so the fill-docked
            // details view is added first and only gets the space left after the header, footer
            // and action bar.
            page.Controls.Add(new OrderDetailsView(entry.Job.order, false, page.ClientSize.Width) { Dock = DockStyle.Fill });
            page.Controls.Add(header);
            UiStyle.Cards(page);
            var footer = new Label { Dock = DockStyle.Bottom, Height = 28, Padding = new Padding(12), Text = entry.Time + "  •  " + HistoryList.PrintState(entry) };
            page.Controls.Add(footer);
            var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, FlowDirection = FlowDirection.LeftToRight };
            // A waiting entry is printed through the queue, like an automatic print. Any other
            // state asks for confirmation and sends a copy straight to Printing.Submit, outside
            // the queue, changing only the entry's message. A non-empty result from
            // Printing.Submit is a saved PDF path.
            var print = ButtonAt(entry.State == "waiting" ? L.T("Ispiši narudžbu") : L.T("Ručno ispiši kopiju"), async () =>
            {
                if (busy) { MessageBox.Show(L.T("Pričekajte završetak trenutnog zadatka.")); return; }
                var waiting = entry.State == "waiting";
                if (!waiting && MessageBox.Show(this, L.T("Ova radnja može ispisati dodatnu kopiju. Nastaviti?"), L.T("Ponovni ispis"), MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                // A poll tick may have started a check while the confirmation was open.
                if (busy) { MessageBox.Show(L.T("Pričekajte završetak trenutnog zadatka.")); return; }
                try {
                    // Validate runs before busy is set, and the busy checks above return before
                    // the try; a Validate failure is shown and FinishOperation still clears busy.
                    Printing.Validate(cfg, true); busy = true;
                    // The selected order is the job the merchant reviewed. Fetch its
                    // details only; never request or print another pending order
                    // from this recovery action.
                    if (L.NeedsOrder(entry.Job.order, cfg)) {
                        var details = await Task.Run(() => new Api(cfg).Call("order_details", entry.Job));
                        if (details.order == null) throw new Exception(L.T("Osvježite detalje narudžbe i pokušajte ponovno."));
                        entry.Job.order = details.order;
                        SaveJournal();
                    }
                    if (waiting) { var queue = Queue(new Api(cfg)); await Task.Run(() => queue.Submit(entry, job => Printing.Submit(cfg, job))); }
                    else { var output = await Task.Run(() => Printing.Submit(cfg, entry.Job)); entry.Message = string.IsNullOrEmpty(output) ? L.T("Ručno predana kopija u Windows red") : L.T("Ručno spremljena PDF kopija") + ": " + output; SaveJournal(); }
                    footer.Text = entry.Message; } catch (Exception exception) { MessageBox.Show(this, exception.Message, L.T("Ispis")); }
                finally { FinishOperation(); } });
            print.Dock = DockStyle.None; print.Width = 210; actions.Controls.Add(print);
            // Closing a tab is refused while any operation runs, since a details refresh for this
            // page may still be using it.
            var close = ButtonAt(L.T("Zatvori tab"), () => { if (busy) MessageBox.Show(L.T("Pričekajte završetak trenutnog zadatka.")); else { workspaceTabs.TabPages.Remove(page); page.Dispose(); } });
            close.Dock = DockStyle.None; close.Width = 150; actions.Controls.Add(close);
            // The open-PDF button is added only if the entry already had an output path when the
            // tab was built.
            if (!string.IsNullOrEmpty(entry.OutputPath)) { var open = ButtonAt(L.T("Otvori PDF"), () => System.Diagnostics.Process.Start(entry.OutputPath)); open.Dock = DockStyle.None; open.Width = 150; actions.Controls.Add(open); }
            page.Controls.Add(actions);
            page.ResumeLayout(true);

            workspaceTabs.TabPages.Add(page);
            workspaceTabs.SelectedTab = page;
            UpdateStatusButtons();
            _ = RefreshOrderDetails(entry, page);
        }

        /// <summary>
        /// Refreshes one tab's order from the server. It waits in 100 ms steps until no other
        /// operation is active, then takes busy itself. ownsBusy records that this call owns busy,
        /// so FinishOperation runs only in that case.
        /// </summary>
        async Task RefreshOrderDetails(Entry entry, TabPage page)
        {
            // No token means no server access, so the stored data stays on screen; a tab that is
            // already in detailsRefreshing is not refreshed twice.
            if (string.IsNullOrEmpty(cfg.Token) || !detailsRefreshing.Add(page)) return;
            var captured = cfg; var ownsBusy = false;
            try
            {
                while (busy && !page.IsDisposed) await Task.Delay(100);
                // Settings replaces the cfg object, so a reference change means the account may
                // have changed while waiting, and the refresh is dropped.
                if (page.IsDisposed || captured != cfg) return;
                busy = true; ownsBusy = true;
                var reply = await Task.Run(() => new Api(captured).Call("order_details", entry.Job));
                if (reply.order == null) throw new Exception(L.T("Osvježite detalje narudžbe i pokušajte ponovno."));
                // The fresh order replaces the stored one in every entry with the same order_id,
                // not just the one shown in this tab.
                foreach (var journalEntry in entries.Where(e => e.Job.order_id == entry.Job.order_id))
                    journalEntry.Job.order = reply.order;
                SaveJournal();
                if (!page.IsDisposed)
                {
                    ApplyOrderDetails(entry, page);
                    UpdateStatusButtons();
                }
            }
            catch (Exception exception)
            {
                // A failure leaves the last saved details on screen and tells the user so; a tab
                // that has been closed gets no message.
                if (!page.IsDisposed) MessageBox.Show(this, L.T("Prikazani su zadnji spremljeni podaci.") + "\n" + exception.Message, L.T("Detalji narudžbe"));
            }
            finally
            {
                detailsRefreshing.Remove(page);
                if (ownsBusy) FinishOperation();
            }
        }

        /// <summary>
        /// The view is rebuilt only when the serialized order differs from what the current view
        /// last drew, so a refresh with no changes does not redraw the page.
        /// </summary>
        void ApplyOrderDetails(Entry entry, TabPage page)
        {
            var existing = page.Controls.OfType<OrderDetailsView>().FirstOrDefault();
            if (existing != null && existing.RenderedOrder == Disk.Json.Serialize(entry.Job.order)) return;

            var replacement = new OrderDetailsView(entry.Job.order, false, page.ClientSize.Width) { Dock = DockStyle.Fill };
            UiStyle.Cards(replacement);
            page.SuspendLayout();
            try
            {
                // The replacement is added before the old view is removed, so the page never lacks
                // a details view; BringToFront moves it to the front of the collection, so it
                // docks last and fills only the space left by the header, footer and buttons.
                page.Controls.Add(replacement);
                if (existing != null)
                {
                    page.Controls.Remove(existing);
                    existing.Dispose();
                }
                replacement.BringToFront();
            }
            finally { page.ResumeLayout(true); }
        }

        /// <summary>
        /// Syncs every open tab's status button with its entry and the allowed statuses. The label
        /// falls back from status_name to status to a generic caption. The text colour follows the
        /// background lightness: for a background of (0, 164, 138) GetBrightness is about 0.32, so
        /// the text is white, while a white background gives 1.0 and Ink text.
        /// </summary>
        void UpdateStatusButtons()
        {
            foreach (TabPage page in workspaceTabs.TabPages)
                foreach (Control control in page.Controls.Find("change_order_status", true))
                {
                    var button = (Button)control; var entry = (Entry)button.Tag;
                    button.Text = entry.Job.order.status_name ?? entry.Job.order.status ?? L.T("Status");
                    connectionHints.SetToolTip(button, clientStatuses.Count == 0 ? L.T("Odaberite ponuđene statuse u administraciji") : button.Text);
                    // Without allowed statuses, for example before the first successful poll or
                    // after switching accounts, the button is disabled and its tooltip explains
                    // why.
                    button.Enabled = clientStatuses.Count > 0;
                    button.BackColor = HistoryList.StatusColor(entry.Job.order);
                    button.ForeColor = button.BackColor.GetBrightness() > .6f ? Ink : Color.White;
                    // Any control named order_status_caption on the page gets the order date and
                    // current status, so the details view matches the button.
                    foreach (Control caption in page.Controls.Find("order_status_caption", true))
                        caption.Text = (entry.Job.order.date ?? "") + "  •  " + (entry.Job.order.status_name ?? entry.Job.order.status);
                }
        }

        /// <summary>
        /// Rebuilds the status menu on each open, so it lists the current clientStatuses. The menu
        /// is created once per button and disposed together with it; old items are disposed before
        /// clearing.
        /// </summary>
        void OpenStatusMenu(Button button, Entry entry)
        {
            if (busy) { MessageBox.Show(this, L.T("Pričekajte završetak trenutnog zadatka.")); return; }
            connectionHints.Hide(button);
            var menu = button.ContextMenuStrip;
            if (menu == null)
            {
                menu = new ContextMenuStrip
                {
                    DropShadowEnabled = false, Font = new Font("Segoe UI Semibold", 12F), ShowImageMargin = false, ShowCheckMargin = false,
                    ShowItemToolTips = false, BackColor = Color.White, Padding = new Padding(5), Renderer = new TouchStatusRenderer()
                };
                button.ContextMenuStrip = menu;
                button.Disposed += (s, e) => menu.Dispose();
            }
            foreach (var old in menu.Items.Cast<ToolStripItem>().ToArray()) old.Dispose();
            menu.Items.Clear();
            float scale;
            // Sizes scale from 96 DPI: at 144 DPI the scale is 1.5.
            using (var measure = button.CreateGraphics()) scale = measure.DpiX / 96F;
            var workingArea = Screen.FromControl(button).WorkingArea;
            // Menu width is the larger of the button width minus 10 and 320 scaled, capped at the
            // screen width minus 32. At scale 1.5 with a 300-pixel button this gives 480.
            var width = Math.Min(Math.Max(button.Width - 10, (int)(320 * scale)), workingArea.Width - 32);
            menu.MaximumSize = new Size(workingArea.Width - 16, workingArea.Height - 32);
            menu.MinimumSize = new Size(width + 10, 0);
            foreach (var status in clientStatuses)
            {
                var color = TouchStatusRenderer.Background(status.color);
                // Item height fits the wrapped name plus 24 scaled pixels, with at least 56
                // scaled. At scale 1.5, a name 30 pixels tall gives the larger of 84 and 66, which
                // is 84.
                var itemHeight = TextRenderer.MeasureText(status.name ?? status.code, menu.Font,
                    new Size(Math.Max(1, width - (int)(46 * scale)), int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
                var item = new ToolStripMenuItem(status.name ?? status.code)
                {
                    AutoSize = false, Size = new Size(width, Math.Max((int)(56 * scale), itemHeight + (int)(24 * scale))),
                    Margin = new Padding(0, 2, 0, 2), Checked = status.code == entry.Job.order.status, BackColor = color,
                    ForeColor = Color.White
                };
                item.Click += async (sender, e) => await ChangeOrderStatus(entry, status);
                menu.Items.Add(item);
            }
            menu.Show(button, new Point(0, button.Height));
        }

        /// <summary>
        /// Sends the chosen status code together with the order's current status, and applies the
        /// returned update to every entry with the returned order_id. A reply without
        /// updated_status counts as a failure, and nothing local is changed.
        /// </summary>
        async Task ChangeOrderStatus(Entry entry, ClientStatus selected)
        {
            if (busy) return;
            busy = true; NotificationAudio.Stop();
            try
            {
                var api = new Api(cfg);
                var reply = await Task.Run(() => api.Call("change_status", entry.Job, null, selected.code, entry.Job.order.status));
                var update = reply.updated_status;
                if (update == null) throw new Exception(L.T("Osvježite detalje narudžbe i pokušajte ponovno."));
                foreach (var sameOrder in entries.Where(e => e.Job.order_id == update.order_id))
                { sameOrder.Job.order.status = update.status; sameOrder.Job.order.status_name = update.status_name; sameOrder.Job.order.status_color = update.status_color; }
                SaveJournal(); UpdateStatusButtons();
            }
            catch (Exception exception) { MessageBox.Show(this, exception.Message + "\n" + L.T("Kliknite Provjeri sada prije ponovnog pokušaja."), L.T("Promjena statusa")); }
            finally { FinishOperation(); }
        }

        /// <summary>
        /// Shows the form and pumps pending messages so layout and painting finish, draws the whole
        /// window into a bitmap of the form's size, saves it to path, then closes the form.
        /// </summary>
        public void Snapshot(string path)
        {
            Show(); Application.DoEvents();
            using (var image = new Bitmap(Width, Height)) { DrawToBitmap(image, new Rectangle(0, 0, Width, Height)); image.Save(path); }
            Close();
        }
    }
}

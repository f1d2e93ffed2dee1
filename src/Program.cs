/*
 * Runs a Windows Forms print client that, with no recognised arguments, starts MainForm inside a
 * per-user named mutex so only one copy runs at a time. Command-line switches instead run install,
 * screenshot, API-decoding, receipt-preview or self-test modes and return without the mutex. Any
 * failure is written to a temp file and sets exit code 1. Alongside the entry point are the
 * branding image decoder, per-journal branding storage, a read-only branding viewer, the mapping
 * from paper name to receipt layout, and plain data holders for receipt drawing operations.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ConnectOrderPrint {
    static class Program {
        [STAThread]
        static void Main(string[] args) {
            // Applies process-wide to ServicePointManager, so it is set before any Api call opens
            // a connection.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try {
                // Each mode checks the argument count before reading args[1] and returns before
                // the mutex is created, so these modes can run while a normal instance is open.
                if (args.Length > 0 && args[0] == "--install") { Install(); return; }
                if (args.Length > 1 && args[0] == "--screenshot") { using(var form = new MainForm(true)) form.Snapshot(args[1]); return; }
                if (args.Length > 1 && args[0] == "--settings-screenshot") {
                    using (var form = new SettingsForm(new Settings())) {
                        form.Show();
                        // Pumps pending messages so the form is laid out and painted before
                        // DrawToBitmap captures it.
                        Application.DoEvents();
                        using (var bitmap = new Bitmap(form.Width, form.Height)) {
                            form.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                            bitmap.Save(args[1]);
                        }
                        form.Close();
                    }
                    return;
                }
                if (args.Length > 1 && args[0] == "--api-test") {
                    // The config file must be JSON with a "token" key, or the cast and indexer
                    // throw. The check below requires exactly one job holding exactly one item;
                    // anything else throws and ends in the catch block with exit code 1.
                    var cfg = Disk.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(args[1]));
                    var s = new Settings { Token = (string)cfg["token"], LocalHttp = true };
                    var reply = new Api(s).Call("poll");
                    if (reply.jobs == null || reply.jobs.Count != 1 || reply.jobs[0].order.items.Count != 1) throw new Exception("Client API decoding failed");
                    File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "client-api-test.txt"), "PASS: Windows client authenticated to Stage and decoded the synthetic order.");
                    return;
                }
                if (args.Length > 1 && args[0] == "--render-receipts") { RenderReceipts(args[1]); return; }
                // Disk.Root is pointed at a test-data folder beside the executable before SelfTest
                // runs, so the storage round trip does not touch the user's real files.
                if (args.Length > 0 && args[0] == "--self-test") { Disk.Root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-data"); SelfTest(); return; }
                bool fresh;
                // The name includes the user name and the Local prefix, so each signed-in user
                // gets one instance. The using block holds the mutex until Application.Run
                // returns. If another process owns it, that instance is brought forward, and the
                // message appears only when that fails.
                using (var mutex = new Mutex(true, @"Local\ConnectOrderPrint-" + Environment.UserName, out fresh)) {
                    if (!fresh) {
                        if (!SingleInstance.ActivateExisting()) MessageBox.Show("Connect Order Print se pokreće ili završava zadatak. Pokušajte ponovno za nekoliko sekundi.");
                        return;
                    }
                    Application.Run(new MainForm(false));
                }
            } catch (Exception ex) {
                // The full exception goes to the temp folder in every mode, but the dialog appears
                // only with no arguments, so scripted modes never block on a message box.
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "connect-order-print-error.txt"), ex.ToString());
                if (args.Length == 0) MessageBox.Show("The application stopped to preserve the print journal.\n" + ex.Message, "Connect Order Print", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.ExitCode = 1;
            }
        }

        /// <summary>
        /// Copies the running executable under Disk.Root\App, creates the desktop shortcut, and
        /// then starts the copied program from the path the installer returns.
        /// </summary>
        static void Install() {
            string app = ApplicationInstaller.CopyFilesAndShortcut(
                Application.ExecutablePath, Path.Combine(Disk.Root, "App"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Connect Order Print.lnk"));
            MessageBox.Show("Installed for the current Windows user. A shortcut is available on your desktop.\nTo launch the app when you sign in to Windows, copy the shortcut to shell:startup.");
            System.Diagnostics.Process.Start(app);
        }

        static void SelfTest() {
            // Wrapping is measured by character count at width 12, so the 120 x's must split into
            // at least 10 lines of at most 12 characters; with the Croatian line that gives the
            // minimum of 11.
            var lines = new[] { new string('x', 120), "č ć ž š đ" };
            var wrapped = Printing.Wrap(lines, s => s.Length, 12);
            if (!wrapped.ToList().TrueForAll(s => s.Length <= 12) || wrapped.Count < 11) throw new Exception("Wrapping failed");
            // 254 mm is 10 inches, so 1000 is consistent with conversion to hundredths of an inch.
            if (Printing.Units(254) != 1000) throw new Exception("Units failed");
            var text = Printing.Text(Printing.Sample());
            if (!text.Contains("15,50") || !text.Contains("č ć ž š đ")) throw new Exception("Receipt failed");
            // Saves and reloads through Disk, so it passes only if the token survives the storage
            // round trip unchanged.
            Disk.Save("self-test.dat", new Settings { Token = "synthetic-test" });
            if (Disk.Load<Settings>("self-test.dat", new Settings()).Token != "synthetic-test") throw new Exception("Encrypted storage failed");
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "self-test-result.txt"), "PASS: wrapping, millimetres, Croatian receipt, encrypted atomic storage");
        }
        static void RenderReceipts(string dir) {
            Directory.CreateDirectory(dir);
            // A driver is needed only so PrintDocument has a target; PreviewPrintController below
            // captures pages as images instead of sending them to the printer.
            var printer = PrinterSettings.InstalledPrinters.Cast<string>().FirstOrDefault();
            if (printer == null) throw new Exception("No Windows printer driver available for preview");
            foreach (var width in new[] { 58, 80, 82, 210 }) {
                // 58, 80 and 82 produce "58 mm"-style paper names that match ReceiptTemplate cases
                // with a 250 mm height; 210 becomes A4 at 297 mm.
                var cfg = new Settings { Printer = printer, Width = width, Height = width == 210 ? 297 : 250, Paper = width == 210 ? "A4" : width + " mm" };
                using (var document = Printing.Document(cfg, Printing.Sample())) {
                    var controller = new PreviewPrintController();
                    document.PrintController = controller;
                    document.Print();
                    var pages = controller.GetPreviewPageInfo();
                    if (pages.Length == 0) throw new Exception("No receipt pages rendered");
                    // PhysicalSize is in hundredths of an inch, so scaling by 1.5 gives 150 dpi.
                    // For example, an A4 width of 827 becomes a 1240 px bitmap. Files are named
                    // receipt-<width>-<page>.png.
                    for (var i = 0; i < pages.Length; i++) using (var bitmap = new Bitmap((int)(pages[i].PhysicalSize.Width * 1.5), (int)(pages[i].PhysicalSize.Height * 1.5)))
                        using (var g = Graphics.FromImage(bitmap)) { g.Clear(Color.White); g.DrawImage(pages[i].Image, new Rectangle(0, 0, bitmap.Width, bitmap.Height)); bitmap.Save(Path.Combine(dir, "receipt-" + width + "-" + i + ".png")); }
                    // The preview images belong to the caller once GetPreviewPageInfo returns, so
                    // they are released after saving.
                    foreach (var page in pages) page.Image.Dispose();
                }
            }
        }
    }
    public class BrandImage {
        /// <summary>
        /// Base64 image data. The pos map holds alternative base64 images keyed by a pixel width
        /// written as text.
        /// </summary>
        public string png;
        public Dictionary<string, string> pos;
        public int width, height;
        /// <summary>
        /// In thermal mode this picks the numeric pos key closest to pixels. Keys 384 and 832
        /// against 576 are 192 and 256 away, so 384 wins. On a tie the first key found stays.
        /// Non-numeric keys are skipped, and if none is chosen, png is used.
        /// </summary>
        public Image Open(bool thermal = false, int pixels = 576) {
            var data = png;
            if (thermal && pos != null && pos.Count > 0) {
                int best = 0, distance = int.MaxValue, candidate;
                foreach (var key in pos.Keys) if (int.TryParse(key, out candidate) && Math.Abs(candidate - pixels) < distance) { distance = Math.Abs(candidate - pixels); best = candidate; }
                if (best > 0) data = pos[best.ToString()];
            }
            if (string.IsNullOrEmpty(data)) return null;
            var bytes = Convert.FromBase64String(data);
            // The byte limit is checked before GDI+ decodes anything, and the 6,000,000-pixel
            // limit right after decoding. Both throw InvalidDataException.
            if (bytes.Length > 2000000) throw new InvalidDataException("Slika je prevelika.");
            using (var input = new MemoryStream(bytes)) using (var image = Image.FromStream(input)) {
                if (image.Width * image.Height > 6000000) throw new InvalidDataException("Prevelike dimenzije slike.");
                // Copying into a new Bitmap detaches the result from the stream, which GDI+ would
                // otherwise need kept open. The caller owns and disposes the copy.
                return new Bitmap(image);
            }
        }
    }
    public class Branding {
        public string revision, company, storefronts, slogan;
        public BrandImage connect_logo, vendor_logo, app_logo, banner;
        /// <summary>
        /// Branding is stored per journal under a "branding-" prefix, with an empty Branding as the
        /// fallback value passed to Disk.Load.
        /// </summary>
        public static Branding Load(Settings settings) { return Disk.Load("branding-" + Disk.Journal(settings), new Branding()); }
        public static void Save(Settings settings, Branding value) { Disk.Save("branding-" + Disk.Journal(settings), value); }
    }
    public class BrandingForm : Form {
        /// <summary>
        /// Shows the four brand images and upload instructions; nothing on the form edits the
        /// Branding it receives.
        /// </summary>
        public BrandingForm(Branding branding, Settings settings) {
            Text = "Slike i predlošci • OrderPrint"; Size = new Size(1080, 690);
            StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 10); BackColor = Color.White;
            var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 4, Padding = new Padding(20) };
            for (var i = 0; i < 4; i++) table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 36)); table.RowStyles.Add(new RowStyle(SizeType.Absolute, 160)); table.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); table.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            Controls.Add(table);
            var labels = new[] { "Connect logo ispisa", "Logo prodavatelja za ispis", "Logo aplikacije", "Banner aplikacije" };
            var images = new[] { branding.connect_logo, branding.vendor_logo, branding.app_logo, branding.banner };
            for (var i = 0; i < 4; i++) {
                table.Controls.Add(new Label { Text = labels[i], Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter }, i, 0);
                var picture = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(245, 247, 249), Margin = new Padding(8) };
                // Open is called without thermal, so previews always show the png data, never a
                // pos variant.
                if (images[i] != null) picture.Image = images[i].Open();
                table.Controls.Add(picture, i, 1);
                // The picture is declared inside the loop, so each handler disposes the image of
                // its own box when the form closes.
                FormClosed += (s, e) => { if (picture.Image != null) picture.Image.Dispose(); };
            }
            var text = new Label { Dock = DockStyle.Fill, Padding = new Padding(10), Text = "Slike se učitavaju u administraciji: Narudžbe → Connect Order Print → Slike i ispis.\n\nConnect logo (1200 × 400 px) uređuje master administrator; logo prikazuje se u podnožju ispisa. Prodavatelj zasebno učitava kvadratni logo aplikacije (600 × 600 px, prozirni PNG), izduženi logo zaglavlja ispisa (1200 × 400 px) i banner aplikacije (1600 × 400 px).\n\nFormat odaberite u Postavkama. Predlošci: 58 mm / 48 mm sadržaja; 80 mm / 72 mm; 82 mm / 74 mm; A5 / 128 mm; A4 / 186 mm. POS slike automatski se pretvaraju u crno-bijele.\n\nPromjene slika stižu pri sljedećoj provjeri narudžbi. Za svaki format provjerite probni ispis prije rada." };
            table.Controls.Add(text, 0, 2); table.SetColumnSpan(text, 4);
            var openAdmin = new Button { Text = "Otvori Vendor Admin — učitavanje slika", Dock = DockStyle.Fill };
            table.Controls.Add(openAdmin, 0, 3); table.SetColumnSpan(openAdmin, 4);
            openAdmin.Click += delegate {
                try {
                    var u = new Uri(settings.Url);
                    // Resolved relative to settings.Url, so a base URL without a trailing slash
                    // has its last path segment replaced. An invalid URL or a failed launch is
                    // reported in a message box.
                    var admin = new Uri(u, "marketplace-partner.php?dispatch=connect_order_print.manage");
                    System.Diagnostics.Process.Start(admin.AbsoluteUri);
                } catch (Exception ex) { MessageBox.Show(ex.Message); }
            };
        }
    }
    public class ReceiptTemplate {
        public string Id;
        public float Width, Height, Margin, Font, LogoHeight, FooterHeight;
        public bool Thermal;
        /// <summary>
        /// Thermal roll sizes take their length from settings, while A5 and A4 are fixed sheets.
        /// Any other name uses the configured width, height and margin, and counts as thermal with
        /// font 12 below 100 mm. At 100 mm it is a sheet with font 10.
        /// </summary>
        public static ReceiptTemplate For(Settings cfg) {
            switch (cfg.Paper) {
                case "58 mm": return new ReceiptTemplate { Id = "58", Width = 58, Height = cfg.Height, Margin = 5, Font = 11, LogoHeight = 15, FooterHeight = 25, Thermal = true };
                case "80 mm": return new ReceiptTemplate { Id = "80", Width = 80, Height = cfg.Height, Margin = 4, Font = 12, LogoHeight = 18, FooterHeight = 26, Thermal = true };
                case "82 mm": return new ReceiptTemplate { Id = "82", Width = 82, Height = cfg.Height, Margin = 4, Font = 12, LogoHeight = 19, FooterHeight = 26, Thermal = true };
                case "A5": return new ReceiptTemplate { Id = "A5", Width = 148, Height = 210, Margin = 10, Font = 9.5f, LogoHeight = 22, FooterHeight = 26 };
                case "A4": return new ReceiptTemplate { Id = "A4", Width = 210, Height = 297, Margin = 12, Font = 10.5f, LogoHeight = 25, FooterHeight = 28 };
                default: return new ReceiptTemplate { Id = "custom", Width = cfg.Width, Height = cfg.Height, Margin = cfg.Margin, Font = cfg.Width < 100 ? 12 : 10, LogoHeight = 18, FooterHeight = 26, Thermal = cfg.Width < 100 };
            }
        }
    }
    /// <summary>
    /// One drawing instruction, either text, an image or a rule, placed by its position and size; a
    /// ReceiptPage keeps them in drawing order.
    /// </summary>
    public class ReceiptOp { public string Text; public Color Color = Color.Black; public Image Image; public float X, Y, Width, Height, Size; public bool Bold, Rule; public StringAlignment Align; }
    public class ReceiptPage { public float Width, Height; public List<ReceiptOp> Ops = new List<ReceiptOp>(); }
}

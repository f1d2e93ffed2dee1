/*
 * Lays out an order confirmation as pages of positioned text, image and rule operations measured
 * in millimetres, then rasterises those pages and can save them as a PDF. ReceiptRenderer builds
 * every page in its constructor. NewPage draws the seller and order header, the content helpers
 * call Need to break onto a new page when space runs out, and Finish adds the footer and stores
 * the page in Pages. Render turns one stored page into a bitmap at the profile's dpi, and
 * ReceiptPdf.Save calls it for each page and embeds the result as a JPEG. The file also brings
 * forward a window of another running process with the same name, and plays a notification sound
 * loaded from an embedded resource.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ConnectOrderPrint {
public class ReceiptRenderer : IDisposable {
    public const string Footer = "OrderPrint sustav powered by Connect Marketplace";
    private readonly ReceiptTemplate profile;
    private readonly Settings cfg;
    private readonly Order order;
    private readonly Branding brand;
    /// <summary>
    /// scale is pixels per millimetre, so 203 dpi gives about 7.99 px/mm. Every stored X, Y, Width
    /// and Height is in millimetres and is multiplied by scale only when drawing.
    /// </summary>
    private readonly float dpi, scale, contentWidth, fontSize;
    private readonly Bitmap measuring;
    private readonly Graphics measure;
    private Image vendorLogo, connectLogo;
    private ReceiptPage page;
    private float y;
    public readonly List<ReceiptPage> Pages = new List<ReceiptPage>();

    public ReceiptRenderer(Settings cfg, Order order, Branding brand) {
        this.cfg = cfg; this.order = order; this.brand = brand ?? new Branding();
        profile = ReceiptTemplate.For(cfg);
        // Page height is held to at least 100 mm.
        profile.Height = Math.Max(100f, profile.Height);
        dpi = profile.Thermal ? 203f : 240f;
        scale = dpi / 25.4f;
        contentWidth = profile.Width - 2 * profile.Margin;
        // The font size is clamped to the range 7 to 20. For example, a thermal profile font of 9
        // with cfg.FontSize 10 gives 9 + 10 - 10 - 0.75 = 8.25.
        fontSize = Math.Max(7f, Math.Min(20, profile.Font + cfg.FontSize - 10 - (profile.Thermal ? .75f : 0)));
        // The measuring surface uses the same resolution as Render, so widths measured here match
        // what is later drawn.
        measuring = new Bitmap(10, 10); measuring.SetResolution(dpi, dpi); measure = Graphics.FromImage(measuring);
        // Printable width in 203-dpi dots, whatever the profile dpi is. A 72 mm content width
        // gives 72 / 25.4 * 203 ≈ 575.4, which rounds to 575.
        int printable = (int)Math.Round(contentWidth / 25.4 * 203);
        if (this.brand.vendor_logo != null) vendorLogo = this.brand.vendor_logo.Open(profile.Thermal, printable);
        if (this.brand.connect_logo != null) connectLogo = this.brand.connect_logo.Open(profile.Thermal, printable);
        // A layout that throws returns no object to the caller, so what was opened is released here.
        try { Build(); } catch { Dispose(); throw; }
    }

    /// <summary>
    /// Sizes are points, converted to pixels at the render dpi. 10 pt at 203 dpi is 10 * 203 / 72 ≈
    /// 28.2 px.
    /// </summary>
    Font Font(float size, bool bold = false) { return new Font("Segoe UI", size * dpi / 72f, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel); }
    /// <summary>
    /// Font height in pixels divided by scale gives millimetres, and the extra 1.2 factor adds
    /// leading. All vertical steps in the layout come from this.
    /// </summary>
    float LineHeight(float size) { using (var f = Font(size)) return f.GetHeight(measure) / scale * 1.2f; }
    /// <summary>
    /// Widths are measured in millimetres. The 10000 px layout width keeps MeasureString from
    /// wrapping on its own, so Printing.Wrap alone decides where lines break.
    /// </summary>
    List<string> Wrap(string text, float width, float size, bool bold = false) { using (var f = Font(size, bold)) return Printing.Wrap(new[] { text ?? "" }, s => measure.MeasureString(s, f, 10000, StringFormat.GenericTypographic).Width / scale, width); }
    void Text(string text, float x, float top, float width, float size, bool bold = false, StringAlignment align = StringAlignment.Near, Color? color = null) {
        // The stored box is 1.2 times the line step. Render draws with NoWrap inside this box.
        page.Ops.Add(new ReceiptOp { Text = text ?? "", X = x, Y = top, Width = width, Height = LineHeight(size) * 1.2f, Size = size, Bold = bold, Align = align, Color = color ?? Color.Black });
    }
    void Logo(Image image, float x, float top, float width, float height) {
        if (image == null) return;
        // The image is scaled to fit the box with its aspect ratio kept, then centred. A 400×200
        // image in a 60×15 box gets ratio min(0.15, 0.075) = 0.075, so it is drawn 30×15 and
        // shifted 15 mm right.
        float ratio = Math.Min(width / image.Width, height / image.Height), w = image.Width * ratio, h = image.Height * ratio;
        page.Ops.Add(new ReceiptOp { Image = image, X = x + (width - w) / 2, Y = top + (height - h) / 2, Width = w, Height = h });
    }
    /// <summary>
    /// The rule is 0.15 mm thick. Render widens it to at least one pixel.
    /// </summary>
    void Rule(float at) { page.Ops.Add(new ReceiptOp { Rule = true, X = profile.Margin, Y = at, Width = contentWidth, Height = .15f, Color = Color.FromArgb(100, 100, 100) }); }

    /// <summary>
    /// Every page repeats the logo, seller block, order number and date. y restarts at the top
    /// margin on each new page.
    /// </summary>
    void NewPage() {
        page = new ReceiptPage { Width = profile.Width, Height = profile.Height };
        y = profile.Margin;
        if (vendorLogo != null) { Logo(vendorLogo, profile.Margin, y, contentWidth, profile.LogoHeight); y += profile.LogoHeight + 2; }
        foreach (var l in Wrap(order.company ?? L.T("Prodavatelj"), contentWidth, fontSize + 1, true)) { Text(l, profile.Margin, y, contentWidth, fontSize + 1, true, profile.Thermal ? StringAlignment.Center : StringAlignment.Near); y += LineHeight(fontSize + 1); }
        // Blank parts are dropped before joining, so a missing zip code or city leaves no stray
        // separators.
        string cityLine = string.Join(" ", new[] { order.seller_zipcode, order.seller_city }.Where(v => !string.IsNullOrWhiteSpace(v))),
               seller = string.Join(", ", new[] { order.seller_address, cityLine }.Where(v => !string.IsNullOrWhiteSpace(v)));
        // The phone line appears only when a phone number is present. These lines step at 0.87 of
        // a line height to sit tighter together.
        foreach (var line in new[] { seller, string.IsNullOrWhiteSpace(order.seller_phone) ? null : "Tel: " + order.seller_phone }) if (!string.IsNullOrWhiteSpace(line)) foreach (var l in Wrap(line, contentWidth, fontSize - 1, false)) { Text(l, profile.Margin, y, contentWidth, fontSize - 1, false, profile.Thermal ? StringAlignment.Center : StringAlignment.Near); y += LineHeight(fontSize - 1) * .87f; }
        y += 2;
        float idSize = profile.Thermal ? fontSize + 3 : fontSize + 7; string label = L.T("NARUDŽBA #") + order.order_id;
        // Only thermal layouts wrap the order label; on other layouts it is drawn as a single
        // line.
        foreach (var l in profile.Thermal ? Wrap(label, contentWidth, idSize, true) : new List<string> { label }) { Text(l, profile.Margin, y, contentWidth, idSize, true, profile.Thermal ? StringAlignment.Center : StringAlignment.Near); y += LineHeight(idSize); }
        // Pages.Count is still zero while the first page is built, so only later pages get the
        // continuation marker after the date.
        y += 1; string meta = (order.date ?? "") + (Pages.Count > 0 ? L.T(" • nastavak") : "");
        foreach (var l in profile.Thermal ? Wrap(meta, contentWidth, fontSize - 1, false) : new List<string> { meta }) { Text(l, profile.Margin, y, contentWidth, fontSize - 1, false, profile.Thermal ? StringAlignment.Center : StringAlignment.Near); y += LineHeight(fontSize - 1); }
        // header records where body content starts, so Need can tell that a page holds nothing but
        // its header.
        y += 3; Rule(y); y += 4; header = y;
    }
    float header;
    void Finish() {
        // On thermal profiles the footer follows the content directly. Otherwise it is anchored in
        // the reserved area at the bottom of the page.
        float bottom = profile.Thermal ? y + 4 : (profile.Height - profile.Margin - profile.FooterHeight);
        // Thermal pages shrink to their content plus footer and margin, but never beyond
        // profile.Height.
        if (profile.Thermal) page.Height = Math.Min(profile.Height, bottom + profile.FooterHeight + profile.Margin);
        Rule(bottom); float fy = bottom + 2;
        Text(L.T("Potvrda narudžbe • nije fiskalni račun"), profile.Margin, fy, contentWidth, profile.Thermal ? 6.5f : 8, false, StringAlignment.Center); fy += 4.5f;
        // If no connect logo was loaded, a bold text line takes its place.
        if (connectLogo != null) { Logo(connectLogo, profile.Margin, fy, contentWidth, profile.Thermal ? 9 : 10); fy += profile.Thermal ? 10 : 11; } else { Text("CONNECT MARKETPLACE", profile.Margin, fy, contentWidth, profile.Thermal ? 8 : 10, true, StringAlignment.Center); fy += 5; }
        float footerSize = profile.Thermal ? 6.5f : 8;
        foreach (var l in Wrap(Footer, contentWidth, footerSize, false)) { Text(l, profile.Margin, fy, contentWidth, footerSize, false, StringAlignment.Center); fy += LineHeight(footerSize); }
        Pages.Add(page);
    }
    /// <summary>
    /// Checks against the bottom limit: page height minus margin, footer area and a 4 mm gap. If
    /// the content does not fit, the page is finished and a fresh one started, and y moves below
    /// the new header.
    /// </summary>
    void Need(float height) {
        if (y + height > profile.Height - profile.Margin - profile.FooterHeight - 4) {
            // If nothing has been placed below the header yet, another page would offer the same
            // room, so the layout stops with an error. The constructor catches this, disposes and
            // rethrows.
            if (y <= header + .1f) throw new Exception(L.T("Papir je prekratak za ovaj predložak."));
            Finish(); NewPage();
        }
    }
    /// <summary>
    /// A size of 0 means the default fontSize. Need is checked per line, so long text can continue
    /// onto the next page.
    /// </summary>
    void Paragraph(string text, float size = 0, bool bold = false, Color? color = null, float spacing = 1) {
        if (string.IsNullOrWhiteSpace(text)) return; size = size == 0 ? fontSize : size;
        foreach (var line in Wrap(text, contentWidth, size, bold)) { float step = LineHeight(size) * spacing; Need(step); Text(line, profile.Margin, y, contentWidth, size, bold, StringAlignment.Near, color); y += step; }
    }
    void Space(float amount = 2) { Need(amount); y += amount; }
    /// <summary>
    /// Reserves a line plus 4 mm, more than the title itself takes, so a heading has some room
    /// under it on the same page.
    /// </summary>
    void Section(string title) { Space(2); Need(LineHeight(fontSize) + 4); Text(L.T(title).ToUpper(L.Culture), profile.Margin, y, contentWidth, fontSize - 1, true); y += LineHeight(fontSize - 1) + 1.5f; }
    /// <summary>
    /// Amounts use the UI culture's number format with two decimals. The currency code falls back
    /// to EUR.
    /// </summary>
    string Money(decimal amount) { return amount.ToString("0.00", CultureInfo.GetCultureInfo(L.Culture.Name)) + " " + (order.currency ?? "EUR"); }
    void Pair(string label, string value, bool big = false) {
        // The label column takes 53% of the width and the value column 45%, starting at 55%. Both
        // are wrapped separately, and the taller one sets the row count.
        float size = big ? fontSize + 2 : fontSize; var l = Wrap(label, contentWidth * .53f, size, big); var r = Wrap(value, contentWidth * .45f, size, big);
        int n = Math.Max(l.Count, r.Count);
        // On thermal profiles the whole pair is reserved at once, so its rows are not split across
        // pages. The per-row Need below then has room.
        if (profile.Thermal) Need(n * LineHeight(size));
        for (int i = 0; i < n; i++) {
            float step = LineHeight(size); Need(step);
            if (i < l.Count) Text(l[i], profile.Margin, y, contentWidth * .53f, size, big);
            if (i < r.Count) Text(r[i], profile.Margin + contentWidth * .55f, y, contentWidth * .45f, size, big, StringAlignment.Far);
            y += step;
        }
    }

    /// <summary>
    /// Sections are laid out in a fixed order: customer, items, totals, payment and delivery,
    /// notes. The final Finish stores the last page.
    /// </summary>
    void Build() {
        NewPage();
        Need(LineHeight(fontSize - 1) + 1); Text(L.T("KUPAC"), profile.Margin, y, contentWidth, fontSize - 1, true); y += LineHeight(fontSize - 1) + .5f;
        Paragraph(order.customer, 0, true, null, .87f); Paragraph(order.phone, 0, false, null, .87f); Paragraph(order.address, 0, false, null, .87f);
        Section(L.T("Artikli"));
        // Non-thermal layouts use a four-column table (description, quantity, price, amount) at
        // fixed width fractions. Thermal layouts stack each item instead.
        if (!profile.Thermal) {
            Need(7); Text(L.T("Opis"), profile.Margin, y, contentWidth * .52f, fontSize - 1, true);
            Text(L.T("Kol."), profile.Margin + contentWidth * .53f, y, contentWidth * .10f, fontSize - 1, true, StringAlignment.Far);
            Text(L.T("Cijena"), profile.Margin + contentWidth * .65f, y, contentWidth * .15f, fontSize - 1, true, StringAlignment.Far);
            Text(L.T("Iznos"), profile.Margin + contentWidth * .82f, y, contentWidth * .18f, fontSize - 1, true, StringAlignment.Far);
            y += 6;
        }
        foreach (var item in order.items ?? new List<Item>()) {
            if (profile.Thermal) {
                Paragraph(item.name, fontSize + 2, true, null, 1);
                // print_options is used when present; otherwise options is shown.
                Paragraph(item.print_options ?? item.options, fontSize, false, null, 1);
                // Quantity drops trailing zeros ("0.##"), so 2 prints as "2" and 1.5 as "1,5" or
                // "1.5" depending on the culture.
                Pair(item.quantity.ToString("0.##", CultureInfo.GetCultureInfo(L.Culture.Name)) + " × " + item.price.ToString("0.00", CultureInfo.GetCultureInfo(L.Culture.Name)), Money(item.quantity * item.price));
            } else {
                // The name wraps within 51% of the width. Quantity, price and amount are written
                // only beside its first row.
                var rows = Wrap(item.name, contentWidth * .51f, fontSize, true);
                for (int i = 0; i < rows.Count; i++) {
                    Need(LineHeight(fontSize)); Text(rows[i], profile.Margin, y, contentWidth * .51f, fontSize, true);
                    if (i == 0) { Text(item.quantity.ToString("0.##"), profile.Margin + contentWidth * .53f, y, contentWidth * .10f, fontSize, false, StringAlignment.Far); Text(item.price.ToString("0.00"), profile.Margin + contentWidth * .65f, y, contentWidth * .15f, fontSize, false, StringAlignment.Far); Text((item.quantity * item.price).ToString("0.00"), profile.Margin + contentWidth * .82f, y, contentWidth * .18f, fontSize, false, StringAlignment.Far); }
                    y += LineHeight(fontSize);
                }
                Paragraph(item.print_options ?? item.options, fontSize - 1, false, null, 1);
            }
            Space(2);
        }
        Need(6); Rule(y); Space(4);
        // A discount line appears only when the discount is non-zero.
        if (order.discount != 0) Pair(L.T("Popust"), Money(order.discount));
        Pair(L.T("Dostava"), Money(order.shipping_cost)); Space(2); Pair(L.T("UKUPNO"), Money(order.total), true);
        Section(L.T("Plaćanje i isporuka"));
        Paragraph(L.T("Plaćanje: ") + order.payment, 0, false, null, 1); Paragraph(L.T("Isporuka: ") + order.shipping, 0, false, null, 1);
        if (ValidDelivery(order.delivery)) Paragraph(L.T("Termin: ") + order.delivery, 0, false, null, 1);
        Paragraph(order.delivery_message, 0, false, null, 1);
        if (!string.IsNullOrWhiteSpace(order.notes)) { Section(L.T("Napomena")); Paragraph(order.notes, 0, false, null, 1); }
        Finish();
    }
    /// <summary>
    /// True when the value holds any letter or a digit other than zero. "00:00" and "0" are
    /// rejected, while "12:00" is accepted.
    /// </summary>
    public static bool ValidDelivery(string value) { return !string.IsNullOrWhiteSpace(value) && value.Any(ch => char.IsLetter(ch) || (char.IsDigit(ch) && ch != '0')); }

    /// <summary>
    /// The bitmap size is the page size in millimetres times scale, rounded up. An 80 mm width at
    /// 203 dpi gives 80 * 7.99 ≈ 639.4, so 640 px.
    /// </summary>
    public Bitmap Render(int index) {
        var p = Pages[index];
        var bitmap = new Bitmap((int)Math.Ceiling(p.Width * scale), (int)Math.Ceiling(p.Height * scale));
        bitmap.SetResolution(dpi, dpi);
        using (var g = Graphics.FromImage(bitmap)) {
            // Thermal output uses one-bit text and nearest-neighbour image scaling. Other profiles
            // are anti-aliased.
            g.Clear(Color.White); g.TextRenderingHint = profile.Thermal ? System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit : System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            foreach (var op in p.Ops) {
                // Rules are drawn as a line along their top edge, at least one pixel wide. 0.15 mm
                // at 203 dpi is about 1.2 px.
                if (op.Rule) { using (var pen = new Pen(op.Color, Math.Max(1, op.Height * scale))) g.DrawLine(pen, op.X * scale, op.Y * scale, (op.X + op.Width) * scale, op.Y * scale); continue; }
                if (op.Image != null) { g.InterpolationMode = profile.Thermal ? System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor : System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; g.DrawImage(op.Image, new RectangleF(op.X * scale, op.Y * scale, op.Width * scale, op.Height * scale)); continue; }
                // NoWrap keeps each op on the single line that Wrap already produced.
                // Right-to-left direction follows L.Rtl.
                using (var f = Font(op.Size, op.Bold)) using (var b = new SolidBrush(op.Color)) using (var format = new StringFormat(StringFormat.GenericTypographic) { Alignment = op.Align, FormatFlags = StringFormatFlags.NoWrap | (L.Rtl ? StringFormatFlags.DirectionRightToLeft : 0) })
                    g.DrawString(op.Text, f, b, new RectangleF(op.X * scale, op.Y * scale, op.Width * scale, op.Height * scale), format);
            }
        }
        return bitmap;
    }
    /// <summary>
    /// Releases the measuring surface and the logos opened in the constructor.
    /// </summary>
    public void Dispose() { measure.Dispose(); measuring.Dispose(); if (vendorLogo != null) vendorLogo.Dispose(); if (connectLogo != null) connectLogo.Dispose(); }
}

/// <summary>
/// Writes a minimal PDF with one full-page JPEG image per receipt page.
/// </summary>
public static class ReceiptPdf {
    /// <summary>
    /// Numbers use the invariant culture with up to three decimals, since PDF syntax needs '.' as
    /// the decimal separator.
    /// </summary>
    static string N(float n) { return n.ToString("0.###", CultureInfo.InvariantCulture); }
    /// <summary>
    /// Object 1 is the catalog and object 2 the page tree. Page i uses ids 3 + 3i for the page, +1
    /// for its content and +2 for its image, so page 1 uses 6, 7 and 8. CreateNew makes the save
    /// fail if the file already exists.
    /// </summary>
    public static void Save(string path, ReceiptRenderer renderer) {
        using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
            // The leading 0 stands for object 0, so each object's offset sits at the index equal
            // to its id. This holds because objects are written in id order.
            var offsets = new List<long> { 0 };
            Action<string> write = s => { var b = Encoding.ASCII.GetBytes(s); file.Write(b, 0, b.Length); };
            Action<int, string> obj = (id, s) => { offsets.Add(file.Position); write(id + " 0 obj\n" + s + "\nendobj\n"); };
            write("%PDF-1.4\n"); obj(1, "<< /Type /Catalog /Pages 2 0 R >>"); obj(2, "<< /Type /Pages /Count " + renderer.Pages.Count + " /Kids [" + string.Join(" ", Enumerable.Range(0, renderer.Pages.Count).Select(i => (3 + i * 3) + " 0 R").ToArray()) + "] >>");
            for (int i = 0; i < renderer.Pages.Count; i++) {
                var page = renderer.Pages[i]; int id = 3 + i * 3; float width = page.Width * 72 / 25.4f, height = page.Height * 72 / 25.4f;
                obj(id, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + N(width) + " " + N(height) + "] /Resources << /XObject << /Im" + i + " " + (id + 2) + " 0 R >> >> /Contents " + (id + 1) + " 0 R >>");
                // The content stream scales the unit-square image to the full MediaBox. Its Length
                // is the character count, which equals the byte count under ASCII.
                string content = "q " + N(width) + " 0 0 " + N(height) + " 0 0 cm /Im" + i + " Do Q"; obj(id + 1, "<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream");
                using (var bitmap = renderer.Render(i)) using (var jpegStream = new MemoryStream()) {
                    // First throws if no JPEG encoder is installed.
                    var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.MimeType == "image/jpeg");
                    using (var parameters = new EncoderParameters(1)) { parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 95L); bitmap.Save(jpegStream, jpeg, parameters); }
                    var data = jpegStream.ToArray(); offsets.Add(file.Position);
                    // The JPEG bytes are embedded unchanged under DCTDecode. Width and Height come
                    // from the rendered bitmap's pixel size.
                    write((id + 2) + " 0 obj\n<< /Type /XObject /Subtype /Image /Width " + bitmap.Width + " /Height " + bitmap.Height + " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length " + data.Length + " >>\nstream\n"); file.Write(data, 0, data.Length); write("\nendstream\nendobj\n");
                }
            }
            // Each cross-reference entry is a fixed-width record with a ten-digit offset. Entry 0
            // is the free-list head.
            long start = file.Position; write("xref\n0 " + offsets.Count + "\n0000000000 65535 f \n"); for (int i = 1; i < offsets.Count; i++) write(offsets[i].ToString("0000000000", CultureInfo.InvariantCulture) + " 00000 n \n");
            // Flush(true) also asks the operating system to write its buffers to disk before the
            // stream closes.
            write("trailer\n<< /Size " + offsets.Count + " /Root 1 0 R >>\nstartxref\n" + start + "\n%%EOF\n"); file.Flush(true);
        }
    }
}

public static class SingleInstance {
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool EnumWindows(WindowCallback callback, IntPtr parameter);
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)] static extern int GetWindowText(IntPtr window, System.Text.StringBuilder title, int count);
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool ShowWindowAsync(IntPtr window, int command);
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr window);
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern IntPtr GetLastActivePopup(IntPtr window);
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr window);
    delegate bool WindowCallback(IntPtr window, IntPtr parameter);

    /// <summary>
    /// Looks for another process with the same name in the same session that owns a window whose
    /// title starts with a fixed prefix. If found, it restores and focuses that window and returns
    /// true; otherwise it returns false.
    /// </summary>
    public static bool ActivateExisting() {
        using (var current = System.Diagnostics.Process.GetCurrentProcess())
        foreach (var process in System.Diagnostics.Process.GetProcessesByName(current.ProcessName))
        using (process) {
            // The current process and processes in other logon sessions are skipped.
            if (process.Id == current.Id || process.SessionId != current.SessionId) continue;
            IntPtr target = IntPtr.Zero;
            // The callback returns false at the first matching window, which stops the
            // enumeration.
            EnumWindows((window, parameter) => {
                uint processId; GetWindowThreadProcessId(window, out processId);
                if (processId == process.Id) {
                    var title = new System.Text.StringBuilder(256); GetWindowText(window, title, title.Capacity);
                    if (title.ToString().StartsWith("Connect Order Print ")) { target = window; return false; }
                }
                return true;
            }, IntPtr.Zero);
            if (target == IntPtr.Zero) continue;
            ShowWindowAsync(target, 9); SetForegroundWindow(target);
            // If that window has a visible popup that was active more recently, it is brought
            // forward as well.
            IntPtr popup = GetLastActivePopup(target); if (popup != target && IsWindowVisible(popup)) SetForegroundWindow(popup);
            return true;
        }
        return false;
    }
}

public static class NotificationAudio {
    /// <summary>
    /// The resource stream is opened once when the type is initialised and stays open for the
    /// SoundPlayer.
    /// </summary>
    static readonly System.IO.Stream source = typeof(NotificationAudio).Assembly.GetManifestResourceStream("ConnectOrderPrint.OrderNotification.wav");
    static readonly System.Media.SoundPlayer player = CreatePlayer();

    static System.Media.SoundPlayer CreatePlayer() {
        // Because this runs in a static initialiser, a missing resource surfaces as a
        // TypeInitializationException on the first use of NotificationAudio.
        if (source == null) throw new InvalidOperationException("Nedostaje ugrađeni zvuk narudžbe.");
        var value = new System.Media.SoundPlayer(source); value.Load(); return value;
    }

    /// <summary>
    /// One shared player is used throughout, so a new Play replaces whatever is sounding. Looping
    /// continues until Stop is called.
    /// </summary>
    public static void Play(bool repeat) { if (repeat) player.PlayLooping(); else player.Play(); }
    public static void Stop() { player.Stop(); }
}
}

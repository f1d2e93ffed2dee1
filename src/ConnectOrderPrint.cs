/*
 * Keeps a saved queue of order print jobs and prints each order's receipt to a Windows printer or
 * saves it as a PDF, checking each step with a JSON API. OrderQueue moves each Entry through the
 * states waiting, printing, submitted and confirmed, with uncertain and superseded as side exits.
 * It works through three delegates: call sends a server action, save persists the entry list, and
 * print returns an output path the way Printing.Submit does. Disk keeps data encrypted for the
 * current Windows user, and Api builds and checks every request and reply.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using IOPath = System.IO.Path;
using Microsoft.Win32;

namespace ConnectOrderPrint
{
/// <summary>
/// Default values used until saved settings are loaded; Copies is cast to short when a print
/// document is built.
/// </summary>
public class Settings {
 public string Url="http://staging.example/order-print.php", Token="", Printer="", Paper="80 mm", Sound="Jednom", PdfDirectory="", Language="en";
 public bool LocalHttp, AutoStart;
 public int Width=80, Height=250, Margin=4, FontSize=10, Interval=5, Copies=1;
}
/// <summary>
/// Lowercase field names let JavaScriptSerializer fill these classes straight from the API's JSON
/// keys in Api.Call.
/// </summary>
public class Item { public string name, options, print_options; public decimal quantity, price; }
public class OrderStatus { public int order_id; public string status, status_color, status_name; }
public class Order {
 public List<Item> items = new List<Item>();
 public int order_id,company_id,payload_version,payment_id;
 public string seller_address,seller_zipcode,seller_city,seller_phone,content_language;
 public string fulfillment_kind,company,date,status,status_color,status_name,customer,phone,email,address,notes,shipping,payment,delivery,delivery_message,currency;
 public decimal shipping_cost,discount,total;
}
/// <summary>
/// A job is keyed by order_id plus attempt, so the same order can come back as a new attempt and be
/// queued again.
/// </summary>
public class Job {public int order_id; public string attempt; public Order order;}
public class ClientStatus { public string code,name,color; }
public class Reply {
 public List<ClientLanguage> languages; public Order order; public List<ClientStatus> client_statuses; public OrderStatus updated_status; public List<OrderStatus> order_statuses; public Branding branding;
 public bool ok, granted, obsolete; public string error; public string company, state, storefronts; public int attention; public List<Job> jobs;
}
/// <summary>
/// State holds one of waiting, printing, submitted, confirmed, uncertain or superseded, and
/// OrderQueue's methods switch on these exact strings.
/// </summary>
public class Entry { public Job Job; public string State, Message, Time, OutputPath; }

/// <summary>
/// Each state change is saved before the next server call, so the saved list shows how far a job
/// got if the process stops.
/// </summary>
public class OrderQueue {
 readonly List<Entry> entries; readonly Action save; readonly Func<string,Job,string,Reply> call;
 /// <summary>
 /// An entry still marked printing at startup may or may not have printed, so it becomes uncertain
 /// instead of being retried on its own.
 /// </summary>
 public static void RecoverInterrupted(List<Entry> entries){
  foreach(var e in entries.Where(e=>e.State=="printing")){e.State="uncertain";e.Message=L.T("Provjerite prethodni ispis prije ponavljanja.");}
 }
 public OrderQueue(List<Entry> entries,Action save,Func<string,Job,string,Reply> call){this.entries=entries;this.save=save;this.call=call;}
 /// <summary>
 /// Returns how many jobs were new; the list is saved after each added entry, not once at the end.
 /// </summary>
 public int Accept(IEnumerable<Job> jobs){
  int n=0; foreach(var job in jobs){
   // A job already present with the same order_id and attempt, in any state, is skipped, so
   // polling the same job twice is harmless.
   if(entries.Any(e=>e.Job.order_id==job.order_id&&e.Job.attempt==job.attempt))continue;
   entries.Add(new Entry{Job=job,State="waiting",Message="Preuzeto • čeka ispis",Time=DateTime.Now.ToString("dd.MM.yyyy. HH:mm:ss")});save();n++;
  } return n;
 }
 /// <summary>
 /// Any call that throws stops the loop, and the entries not yet reached keep their state for the
 /// next Sync.
 /// </summary>
 public void Sync(){
  // Resends ack for entries that printed but whose earlier ack failed, then marks them confirmed.
  foreach(var e in entries.Where(e=>e.State=="submitted").ToList()){call("ack",e.Job,null);e.State="confirmed";save();}
  foreach(var e in entries.Where(e=>e.State=="waiting").ToList()){
   var reply=call("received",e.Job,null);
   // For waiting entries, an obsolete reply means a newer attempt replaced this one, and any
   // server state other than received or queued blocks automatic printing.
   if(reply.obsolete){e.State="superseded";e.Message="Zamijenjeno novim zadatkom u administraciji.";save();}
   else if(reply.state!="received"&&reply.state!="queued"){e.State="uncertain";e.Message="Stanje na poslužitelju: "+reply.state+". Provjerite prethodni ispis.";save();}
  }
 }
 /// <summary>
 /// Only a waiting entry can be submitted. A failure in begin or in printing marks the entry
 /// uncertain, saves it, reports uncertain to the server (a failed report is ignored) and rethrows.
 /// </summary>
 public void Submit(Entry entry,Func<Job,string> print){
  if(entry.State!="waiting")throw new InvalidOperationException("Narudžba nije u redu za prvi ispis.");
  // Saving printing before any server call or printing means a crash from here on is later caught
  // by RecoverInterrupted.
  entry.State="printing";entry.Message="Pokušaj započet";save();
  try{
   // The server must grant begin before anything is printed, so two clients cannot print the same
   // attempt.
   if(!call("begin",entry.Job,null).granted)throw new Exception(L.T("Provjerite prethodni ispis prije ponavljanja."));
   // An empty OutputPath means the job went to a printer queue, and a path means a PDF file was
   // written.
   entry.OutputPath=print(entry.Job);entry.State="submitted";entry.Message=String.IsNullOrEmpty(entry.OutputPath)?"Predano Windows redu za ispis":L.T("PDF spremljen: ")+entry.OutputPath;save();
  }catch(Exception ex){entry.State="uncertain";entry.Message=ex.Message;save();try{call("uncertain",entry.Job,ex.Message);}catch{}throw;}
  // Runs outside the try, so if ack fails the entry stays submitted, the job is not printed again,
  // and Sync retries the ack.
  call("ack",entry.Job,null);entry.State="confirmed";save();
 }
}
/// <summary>
/// JSON files in the local application data folder, encrypted with DPAPI so only the same Windows
/// user can read them back.
/// </summary>
public static class Disk {
 public static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=16000000};
 public static string Root=IOPath.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ConnectOrderPrint");
 /// <summary>
 /// Writes to a .tmp file and flushes it to disk, then swaps it in with File.Replace, keeping the
 /// old file as .bak, so a crash mid-write leaves the previous file whole.
 /// </summary>
 public static void Save<T>(string name,T value){Directory.CreateDirectory(Root);var plain=Encoding.UTF8.GetBytes(Json.Serialize(value));var secret=ProtectedData.Protect(plain,null,DataProtectionScope.CurrentUser);var target=IOPath.Combine(Root,name);var temp=target+".tmp";using(var stream=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None)){stream.Write(secret,0,secret.Length);stream.Flush(true);}if(File.Exists(target))File.Replace(temp,target,target+".bak");else File.Move(temp,target);}
 /// <summary>
 /// A missing file returns fallback; data that cannot be decrypted makes Unprotect throw instead.
 /// </summary>
 public static T Load<T>(string name,T fallback){var target=IOPath.Combine(Root,name);if(!File.Exists(target))return fallback;var plain=ProtectedData.Unprotect(File.ReadAllBytes(target),null,DataProtectionScope.CurrentUser);return Json.Deserialize<T>(Encoding.UTF8.GetString(plain));}
 /// <summary>
 /// Uses the first 24 hex characters of SHA-256 over Url|Token, so each address and token pair gets
 /// its own journal and changing either starts a new one.
 /// </summary>
 public static string Journal(Settings s){using(var sha=SHA256.Create())return "journal-"+BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s.Url+"|"+s.Token))).Replace("-","").Substring(0,24)+".dat";}
}
/// <summary>
/// BrandingRevision is sent with every poll so the server can tell which branding the client
/// already has.
/// </summary>
public class Api {
 readonly Settings cfg;
 public string BrandingRevision;
 public Api(Settings s){cfg=s;}
 /// <summary>
 /// Returns the reply only when the body parses and ok is true. A reply with ok false throws its
 /// error text.
 /// </summary>
 public Reply Call(string action,Job job=null,string message=null,string targetStatus=null,string expectedStatus=null){
  Uri uri;
  // The address must be absolute, with no user info, query or fragment.
  if(!Uri.TryCreate(cfg.Url,UriKind.Absolute,out uri)||uri.UserInfo.Length>0||uri.Query.Length>0||uri.Fragment.Length>0)throw new Exception(L.T("Provjerite API adresu i mrežnu vezu."));
  // Plain http is accepted only when LocalHttp is on, and then the system proxy is skipped for it.
  if(uri.Scheme!="https"&&!(uri.Scheme=="http"&&cfg.LocalHttp))throw new Exception(L.T("HTTP je dopušten samo uz uključenu postavku lokalnog Stagea."));
  if(String.IsNullOrWhiteSpace(cfg.Token))throw new Exception(L.T("U postavkama provjerite ključ uređaja."));
  var request=new Dictionary<string,object>{{"action",action},{"language",cfg.Language??"en"}};
  if(action=="poll")request["branding_revision"]=BrandingRevision??"";
  if(job!=null){request["order_id"]=job.order_id;request["attempt"]=job.attempt;} if(message!=null)request["message"]=message;
  if(targetStatus!=null){request["target_status"]=targetStatus;request["expected_status"]=expectedStatus;}
  // Redirects are off, so the token header is sent to the configured address only, and each
  // request waits at most 15 seconds.
  var data=Encoding.UTF8.GetBytes(Disk.Json.Serialize(request));var req=(HttpWebRequest)WebRequest.Create(uri);if(cfg.LocalHttp&&uri.Scheme=="http")req.Proxy=null;req.Method="POST";req.AllowAutoRedirect=false;req.Timeout=15000;req.ReadWriteTimeout=15000;req.UserAgent="ConnectOrderPrint/1.2";req.ContentType="application/json";req.Headers["X-Connect-Print-Token"]=cfg.Token;req.ContentLength=data.Length;
  using(var stream=req.GetRequestStream())stream.Write(data,0,data.Length);
  // A success code other than 200 and a body over 8,000,000 characters are both rejected. In the
  // catch, an HTTP 409 with a readable body shows the server's own error, 401 points to the device
  // key, other codes give a general hint, and no response at all reports the WebException status.
  try{using(var response=(HttpWebResponse)req.GetResponse())using(var sr=new StreamReader(response.GetResponseStream())){if(response.StatusCode!=HttpStatusCode.OK)throw new Exception("API: "+(int)response.StatusCode+". "+L.T("Provjerite API adresu i mrežnu vezu."));string body=sr.ReadToEnd();if(body.Length>8000000)throw new Exception(L.T("API odgovor nije valjan."));var result=Disk.Json.Deserialize<Reply>(body);if(result==null||!result.ok)throw new Exception(result==null?L.T("API odgovor nije valjan."):result.error);return result;}}
  catch(WebException ex){var response=ex.Response as HttpWebResponse;if(response!=null){var status=(int)response.StatusCode;string error=null;try{using(var sr=new StreamReader(response.GetResponseStream())){var r=Disk.Json.Deserialize<Reply>(sr.ReadToEnd());if(status==409&&r!=null)error=r.error;}}catch{}response.Close();if(error!=null)throw new Exception(error);throw new Exception(L.T("Greška")+" API "+status+". "+(status==401?L.T("U postavkama provjerite ključ uređaja."):L.T("Provjerite Stage, addon i status narudžbe.")));}throw new Exception(L.T("Provjerite vezu")+": "+ex.Status+". "+L.T("Provjerite API adresu i mrežnu vezu."));}
 }
}

/// <summary>
/// Builds receipt text, checks the selected printer, and sends an order either to a printer through
/// PrintDocument or to a PDF file.
/// </summary>
public static class Printing {
 /// <summary>
 /// Two printer names count as PDF output, compared as shown: the first exactly, Microsoft Print to
 /// PDF in any case.
 /// </summary>
 public static bool IsPdf(Settings s){return s.Printer=="PDF datoteka (bez pisača)"||String.Equals(s.Printer,"Microsoft Print to PDF",StringComparison.OrdinalIgnoreCase);}
 public static string PdfFolder(Settings s){if(!String.IsNullOrWhiteSpace(s.PdfDirectory))return IOPath.GetFullPath(s.PdfDirectory);return IOPath.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),"Connect Order Print","PDF");}
 /// <summary>
 /// Returns null when automatic printing may go ahead, or else the message Validate would throw.
 /// </summary>
 public static string AutomaticBlock(Settings s){try{Validate(s,true);return null;}catch(Exception ex){return ex.Message;}}
 /// <summary>
 /// Numbers use L.Culture's format. For example, quantity 2 and price 7.75 give "2 × name" and
 /// "7.75 / kom = 15.50 EUR" in an invariant-style culture.
 /// </summary>
 public static List<string> Lines(Order o){
  var c=CultureInfo.GetCultureInfo(L.Culture.Name);
  var lines=new List<string>{o.company??"Connect Marketplace",L.T("NARUDŽBA #")+o.order_id,o.date??"",new String('-',28),o.customer??"",o.phone??"",o.address??""};
  foreach(var i in o.items??new List<Item>()){lines.Add(i.quantity.ToString("0.##",c)+" × "+i.name);if(!String.IsNullOrWhiteSpace(i.options))lines.Add("  "+i.options);lines.Add("  "+i.price.ToString("0.00",c)+" / kom   = "+(i.price*i.quantity).ToString("0.00",c)+" "+o.currency);}
  // A discount line appears only when the discount is nonzero; shipping and total lines always
  // appear.
  lines.Add(new String('-',28)); if(o.discount!=0)lines.Add(L.T("Popust: ")+o.discount.ToString("0.00",c)+" "+o.currency); lines.Add(L.T("Dostava: ")+o.shipping_cost.ToString("0.00",c)+" "+o.currency); lines.Add(L.T("UKUPNO: ")+o.total.ToString("0.00",c)+" "+o.currency);
  lines.Add(L.T("Plaćanje: ")+o.payment);lines.Add(L.T("Isporuka: ")+o.shipping);
  // The delivery slot is listed only if ReceiptRenderer.ValidDelivery accepts it.
  if(ReceiptRenderer.ValidDelivery(o.delivery))lines.Add(L.T("Termin: ")+o.delivery);
  if(!String.IsNullOrWhiteSpace(o.delivery_message))lines.Add(o.delivery_message); if(!String.IsNullOrWhiteSpace(o.notes)){lines.Add(L.T("NAPOMENA:"));lines.Add(o.notes);}
  lines.Add("");lines.Add(L.T("Potvrda narudžbe • nije fiskalni račun"));return lines;
 }
 public static string Text(Order o){return String.Join(Environment.NewLine,Lines(o));}
 // 1 mm = 100/25.4 hundredths of an inch.
 public static int Units(int mm){return (int)Math.Round(mm*100.0/25.4);}
 /// <summary>
 /// PDF output needs no installed printer; any other printer must be installed and report valid
 /// settings.
 /// </summary>
 public static void Validate(Settings s, bool automatic){
  if(IsPdf(s))return;
  if(String.IsNullOrWhiteSpace(s.Printer)||!PrinterSettings.InstalledPrinters.Cast<String>().Contains(s.Printer))throw new Exception(L.T("Provjerite pisač i njegove postavke."));
  var ps=new PrinterSettings{PrinterName=s.Printer}; if(!ps.IsValid)throw new Exception(L.T("Provjerite pisač i njegove postavke."));
  // For automatic printing, a printer whose name contains PDF, XPS, Fax or OneNote is refused,
  // because it would ask for input.
  if(automatic&&!IsPdf(s)){
   if(s.Printer.IndexOf("PDF",StringComparison.OrdinalIgnoreCase)>=0||s.Printer.IndexOf("XPS",StringComparison.OrdinalIgnoreCase)>=0||s.Printer.IndexOf("Fax",StringComparison.OrdinalIgnoreCase)>=0||s.Printer.IndexOf("OneNote",StringComparison.OrdinalIgnoreCase)>=0)throw new Exception("Ovaj virtualni pisač zahtijeva ručni ispis. Za automatski PDF odaberite Microsoft Print to PDF.");
  }
 }
 /// <summary>
 /// The renderer's page list decides the paper size and page count, and the renderer is disposed
 /// together with the document.
 /// </summary>
 public static PrintDocument Document(Settings s,Order order){
  var renderer=new ReceiptRenderer(s,order,Branding.Load(s));int page=0;
  var doc=new PrintDocument();doc.PrinterSettings.PrinterName=s.Printer;doc.PrinterSettings.Copies=(short)s.Copies;doc.DocumentName="Connect "+L.T("Narudžba #")+order.order_id;
  // StandardPrintController prints without the progress dialog that WinForms shows by default.
  doc.PrintController=new StandardPrintController();
  doc.DefaultPageSettings.Margins=new Margins(0,0,0,0);
  // A page's size in hundredths of an inch. Mono's CUPS printing takes the size of the whole job
  // from the default page settings, so the first page's size is set there too.
  Func<ReceiptPage,PaperSize> size=target=>new PaperSize("OrderPrint "+s.Paper,(int)Math.Round(target.Width*100f/25.4),(int)Math.Round(target.Height*100f/25.4));
  // Millimetres become hundredths of an inch; for example, an 80 × 250 mm page gives 315 × 984.
  doc.DefaultPageSettings.PaperSize=size(renderer.Pages[0]);
  // Resetting the counter here lets the same document be printed again from its first page.
  doc.BeginPrint+=delegate{page=0;};
  doc.QueryPageSettings+=delegate(object sender,QueryPageSettingsEventArgs e){
   var target=renderer.Pages[page];
   var paper=size(target);
   // A driver paper size within 3 hundredths of an inch of the one asked for is preferred over a
   // custom size.
   foreach(PaperSize available in doc.PrinterSettings.PaperSizes) if(Math.Abs(available.Width-paper.Width)<3&&Math.Abs(available.Height-paper.Height)<3){paper=available;break;}
   e.PageSettings.PaperSize=paper;};
  doc.PrintPage+=delegate(object sender,PrintPageEventArgs e){
   var target=renderer.Pages[page];float w=target.Width*100/25.4f,h=target.Height*100/25.4f;
   var area=e.PageSettings.PrintableArea;
   // Mono's printing never fills PrintableArea, so there the page bounds stand in for it.
   if(area.IsEmpty&&Type.GetType("Mono.Runtime")!=null)area=e.PageBounds;
   // With no usable printable area the job stops instead of drawing at zero size.
   if(area.Width<=0||area.Height<=0)throw new Exception(L.T("Provjerite pisač i njegove postavke."));
   // The scale is capped at 1, so a page is shrunk to fit the printable area but never enlarged.
   float scale=Math.Min(1,Math.Min(area.Width/w,area.Height/h));
   // The Graphics origin sits at the hard margin, so shifting back by it puts PrintableArea
   // coordinates in the right place.
   e.Graphics.TranslateTransform(-e.PageSettings.HardMarginX,-e.PageSettings.HardMarginY);
   using(var bitmap=renderer.Render(page))e.Graphics.DrawImage(bitmap,new RectangleF(area.Left,area.Top,w*scale,h*scale));
   // Printing goes on until every rendered page has been drawn once.
   page++;e.HasMorePages=page<renderer.Pages.Count;
  };
  doc.Disposed += delegate{renderer.Dispose();}; return doc;
 }
 /// <summary>
 /// Greedy wrapping: \r is dropped, each \n starts a new line, and null or empty input yields one
 /// empty line.
 /// </summary>
 public static List<string> Wrap(IEnumerable<string> lines,Func<string,float> measure,float width){
  var wrapped=new List<string>();
  foreach(string original in lines){
   foreach(string source in (original??"").Replace("\r","").Split('\n')){
    string rest=source;
    // hi becomes the longest prefix that fits, but at least one character so the loop always
    // advances. A space after position 0 moves the break back to it; for example, if "ab c" is the
    // longest part of "ab cd" that fits, the break falls at the space, giving "ab" and then "cd".
    while(rest.Length>0&&measure(rest)>width){int hi=1;while(hi<rest.Length&&measure(rest.Substring(0,hi+1))<=width)hi++;int cut=rest.LastIndexOf(' ',Math.Max(0,hi-1),hi);if(cut>0)hi=cut;wrapped.Add(rest.Substring(0,hi));rest=rest.Substring(hi).TrimStart();}
    wrapped.Add(rest);
   }
  }
  return wrapped;
 }
 /// <summary>
 /// The automatic flag reaches only Validate; PDF output goes through Submit and its path is
 /// dropped here.
 /// </summary>
 public static void Print(Settings s,Order order, bool automatic){Validate(s,automatic);
  if(IsPdf(s)){Submit(s,new Job{order_id=order.order_id,order=order});return;}
  using(var d=Document(s,order))d.Print();
 }
 /// <summary>
 /// Returns the PDF path, or null after sending the order to a printer, which OrderQueue.Submit
 /// uses to pick its message.
 /// </summary>
 public static string Submit(Settings s,Job job){
  Validate(s,true);
  // Printer output reuses Print with automatic set, so the same printer checks apply to both
  // paths.
  if(!IsPdf(s)){Print(s,job.order,true);return null;}
  // The timestamp and 8 GUID characters keep two saves of one order within the same second from
  // sharing a file name.
  string dir=PdfFolder(s);Directory.CreateDirectory(dir);string path=IOPath.Combine(dir,"Narudzba-"+job.order_id+"-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,8)+".pdf");
  using(var renderer=new ReceiptRenderer(s,job.order,Branding.Load(s))) ReceiptPdf.Save(path,renderer);
  return path;
 }
 /// <summary>
 /// A test order mixing Latin accents, Chinese and Arabic to check glyphs. Its total matches 2 ×
 /// 7.75 = 15.50 with no shipping.
 /// </summary>
 public static Order Sample(){return new Order{order_id=0,company="CONNECT MARKETPLACE",date=DateTime.Now.ToString("dd.MM.yyyy. HH:mm"),customer=L.T("PROBNI ISPIS — bez stvarne narudžbe"),address="č ć ž š đ · Å Ä Ö · 中文 · العربية",currency="EUR",payment="Test",shipping=L.T("Preuzimanje"),notes=L.T("Duga napomena za provjeru prijeloma teksta i margina na odabranom papiru."),total=15.50m,items=new List<Item>{new Item{name=L.T("Primjer proizvoda s dugim nazivom"),quantity=2,price=7.75m,options=L.T("Varijanta: standardna; Boja: bijela")}}};}
}
/// <summary>
/// Paints the header banner itself with a dark fill, a cover-scaled background image, the title,
/// tagline, clock and date.
/// </summary>
public class Banner : Panel {
 DateTime shownTime=DateTime.Now;
 public DateTime DisplayTime {
  get{return shownTime;}
  // Repaints only when the time changes at one-second resolution, so setting it more often causes
  // no extra redraws.
  set{if(shownTime.ToString("yyyyMMddHHmmss")!=value.ToString("yyyyMMddHHmmss")){shownTime=value;Invalidate();}}
 }
 /// <summary>
 /// Opaque painting and an empty OnPaintBackground work together because OnPaint fills the whole
 /// client area itself.
 /// </summary>
 public Banner(){DoubleBuffered=true;SetStyle(ControlStyles.UserPaint|ControlStyles.Opaque|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);}
 protected override void OnPaintBackground(PaintEventArgs e){}
 /// <summary>
 /// Shrinks in 0.5-point steps from maximum until the text fits width less 4, stopping at 9 points;
 /// the caller disposes the font.
 /// </summary>
 public static Font FittedFont(Graphics g,string text,float maximum,float width,FontStyle style){float size=maximum;for(;size>9;size-=.5f){using(var probe=new Font("Segoe UI",size,style))if(g.MeasureString(text,probe).Width<=width-4)break;}return new Font("Segoe UI",size,style);}
 protected override void OnPaint(PaintEventArgs e){
  if(Width<1||Height<1)return;
  var g=e.Graphics;using(var back=new SolidBrush(Color.FromArgb(44,48,52)))g.FillRectangle(back,ClientRectangle);
  // Uses the larger of the two scales so the image covers the banner, centred and cropped on the
  // overflowing side.
  if(BackgroundImage!=null){float scale=Math.Max(Width/(float)BackgroundImage.Width,Height/(float)BackgroundImage.Height);float w=BackgroundImage.Width*scale,h=BackgroundImage.Height*scale;g.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;g.DrawImage(BackgroundImage,new RectangleF((Width-w)/2,(Height-h)/2,w,h));}
  // The margin is (Height-100)/2 in integer division, clamped to 10–22, so Height 140 gives 20.
  // The clock gets at most 230 pixels or 45% of the content width.
  float m=Math.Min(22f,Math.Max(10f,(Height-100)/2));float contentWidth=Math.Max(1,Width-m*2);float timeWidth=Math.Min(230f,contentWidth*.45f);float textWidth=Math.Max(1,contentWidth-timeWidth-12);
  string clock=shownTime.ToString("HH:mm:ss");var culture=L.Culture;
  using(var left=new StringFormat{FormatFlags=StringFormatFlags.NoWrap})using(var right=new StringFormat{Alignment=StringAlignment.Far,FormatFlags=StringFormatFlags.NoWrap}){
   using(var title=FittedFont(g,L.T("Nove narudžbe"),23,textWidth,FontStyle.Bold))
   using(var time=FittedFont(g,clock,32,timeWidth,FontStyle.Bold))
   using(var small=new Font("Segoe UI",10))
   {g.DrawString(L.T("Nove narudžbe"),title,Brushes.White,new RectangleF(m,m,textWidth,42),left);
   g.DrawString(L.T("Brzo. Jednostavno. Povezano."),small,Brushes.White,new RectangleF(m,m+title.GetHeight(g)+2,textWidth,32),left);
    float timeHeight=time.GetHeight(g)+3;g.DrawString(clock,time,Brushes.White,new RectangleF(Width-m-timeWidth,m,timeWidth,timeHeight),right);
    g.DrawString(shownTime.ToString("dd.MM.yyyy."),small,Brushes.White,new RectangleF(m,m+timeHeight,contentWidth,22),right);
    g.DrawString(culture.TextInfo.ToTitleCase(shownTime.ToString("dddd",culture)),small,Brushes.White,new RectangleF(m,m+timeHeight+22,contentWidth,22),right);
   }
  }
 }
}
}

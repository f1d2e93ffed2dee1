/*
 * Shows a settings dialog that is filled from a given `Settings` object and lays its controls out
 * in a two-column table above a save button. The language list can be reloaded from the API on a
 * background task, either automatically when the dialog is shown with a token entered or through
 * the refresh button. On save, the handler checks the address, margins and language, builds a new
 * `Settings` into `Value`, and closes with `DialogResult.OK`, so callers should read `Value` only
 * after that result.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ConnectOrderPrint
{
public class SettingsForm:Form
{
    /// <summary>
    /// Stays null unless the save handler passes validation; it is assigned together with
    /// `DialogResult.OK`.
    /// </summary>
    public Settings Value;
    TextBox url=new TextBox(),token=new TextBox(),pdfFolder=new TextBox();
    ComboBox printer=new ComboBox(),paper=new ComboBox(),sound=new ComboBox(),language=new ComboBox();
    static NumericUpDown Num(int min,int max){return new NumericUpDown{Minimum=min,Maximum=max,Width=120};}
    NumericUpDown width=Num(40,400),height=Num(50,1200),margin=Num(0,30),font=Num(7,24),interval=Num(3,300),copies=Num(1,5);
    CheckBox http=new CheckBox{Text=L.T("Dopusti HTTP za lokalni Stage"),AutoSize=true},auto=new CheckBox{Text=L.T("Nastavi automatski nakon pokretanja aplikacije"),AutoSize=true};
    public SettingsForm(Settings s)
    {
        Icon=ApplicationIcon.Value;
        Text=L.T("Postavke")+" • Connect Order Print";
        // The height is capped at the screen's working area, so on a 768-pixel work area the
        // dialog is 768 high instead of 810.
        Size=new Size(720,Math.Min(810,Screen.FromControl(this).WorkingArea.Height));MinimumSize=new Size(660,560);StartPosition=FormStartPosition.CenterParent;Font=new Font("Segoe UI",10);BackColor=Color.White;
        var table=new TableLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,Padding=new Padding(24),ColumnCount=2};table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,195));table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));Controls.Add(table);
        // `RowCount++` returns the old count, so each call fills a fresh zero-based row with the
        // label in column 0 and the control stretched across column 1.
        Action<string,Control> add=delegate(string label,Control control){int row=table.RowCount++;table.RowStyles.Add(new RowStyle(SizeType.Absolute,38));var l=new Label{Text=L.T(label),AutoSize=true,MaximumSize=new Size(185,0),Padding=new Padding(0,5,0,0)};table.Controls.Add(l,0,row);control.Anchor=AnchorStyles.Left|AnchorStyles.Right;table.Controls.Add(control,1,row);};
        // Indexes 0 and 1 are fixed entries, followed by installed printers; a saved printer that
        // is no longer found falls back to index 0, which saving turns into an empty string.
        url.Text=s.Url;token.Text=s.Token;token.UseSystemPasswordChar=true;printer.DropDownStyle=ComboBoxStyle.DropDownList;printer.Items.Add("Samo preuzimanje — bez pisača");printer.Items.Add("PDF datoteka (bez pisača)");foreach(string installed in PrinterSettings.InstalledPrinters) printer.Items.Add(installed);printer.SelectedItem=s.Printer;if(printer.SelectedIndex<0)printer.SelectedIndex=0;
        pdfFolder.Text=Printing.PdfFolder(s);
        paper.DropDownStyle=ComboBoxStyle.DropDownList;paper.Items.AddRange(new object[]{"58 mm","80 mm","82 mm","A4","A5","Prilagođeno"});paper.SelectedItem=s.Paper;
        // The preset handler is attached after `paper.SelectedItem` is set, so loading keeps the
        // saved width and height; afterwards "80 mm" sets width 80 and height 250, while A4 and A5
        // use their sheet sizes.
        width.Value=s.Width;height.Value=s.Height;margin.Value=s.Margin;font.Value=s.FontSize;interval.Value=s.Interval;copies.Value=s.Copies;paper.SelectedIndexChanged+=delegate{var format=(string)paper.SelectedItem;if(format=="A4"){width.Value=210;height.Value=297;}else if(format=="A5"){width.Value=148;height.Value=210;}else if(format!="Prilagođeno"){width.Value=int.Parse(format.Split(' ')[0]);height.Value=250;}};
        sound.DropDownStyle=ComboBoxStyle.DropDownList;sound.Items.AddRange(new object[]{"Jednom","Ponavljaj","Isključeno"});sound.SelectedItem=s.Sound;http.Checked=s.LocalHttp;auto.Checked=s.AutoStart;
        // If no item matches the saved code, nothing is selected and saving is refused until a
        // language is chosen.
        language.DropDownStyle=ComboBoxStyle.DropDownList;language.DisplayMember="name";language.ValueMember="code";foreach(var item in L.Languages(s))language.Items.Add(item);foreach(ClientLanguage item in language.Items)if(item.code==s.Language)language.SelectedItem=item;
        var refreshLanguages=new Button{Text=L.T("Osvježi jezike"),AutoSize=true};
        // Uses the address and token currently typed rather than the saved ones, and disables the
        // button so calls cannot overlap.
        Func<Task> loadLanguages=async delegate{
            refreshLanguages.Enabled=false;
            try{
                var request=new Settings{Url=url.Text.Trim(),Token=token.Text.Trim(),LocalHttp=http.Checked,Language=s.Language};
                Reply reply=await Task.Run(()=>new Api(request).Call("languages"));
                // The dialog may have closed while the call ran on the thread pool, so nothing is
                // touched after disposal.
                if(IsDisposed)return;
                // Keeps the user's current choice across the reload, falling back to the saved
                // code.
                var selected=language.SelectedItem is ClientLanguage?((ClientLanguage)language.SelectedItem).code:s.Language;
                language.BeginUpdate();language.Items.Clear();
                foreach(var item in reply.languages??new System.Collections.Generic.List<ClientLanguage>())language.Items.Add(item);
                foreach(ClientLanguage item in language.Items)if(item.code==selected)language.SelectedItem=item;
                language.EndUpdate();
                L.SaveLanguages(request,reply.languages);
            }catch(Exception ex){if(!IsDisposed)MessageBox.Show(this,L.T("Greška")+": "+ex.Message,L.T("Jezik"));}
            finally{if(!IsDisposed)refreshLanguages.Enabled=true;}
        };
        refreshLanguages.Click+=async delegate{await loadLanguages();};
        // Loads automatically only when a token is present.
        Shown+=async delegate{if(!string.IsNullOrWhiteSpace(token.Text))await loadLanguages();};
        L.Choices(printer);L.Choices(paper);L.Choices(sound);
        add(L.T("Jezik"),language);add("",refreshLanguages);
        add(L.T("API adresa"),url);add(L.T("Ključ uređaja"),token);add(L.T("Windows pisač"),printer);
        add(L.T("Mapa za automatski PDF"),pdfFolder);
        add(L.T("Format papira"),paper);add(L.T("Širina papira (mm)"),width);add(L.T("Duljina stranice (mm)"),height);add(L.T("Margine (mm)"),margin);add(L.T("Veličina teksta (pt)"),font);add(L.T("Provjera svakih (s)"),interval);add(L.T("Broj primjeraka"),copies);add(L.T("Zvučne obavijesti"),sound);add("",http);add("",auto);
        RightToLeft=L.Rtl?RightToLeft.Yes:RightToLeft.No;RightToLeftLayout=L.Rtl;
        var note=new Label{Text=L.T("Pisač koristi Windows upravljački program. Odaberite format i provjerite probni ispis. Bez pisača narudžbe ostaju u redu; PDF se sprema u odabranu mapu."),AutoSize=true,MaximumSize=new Size(410,90)};
        // The last row is made taller so the wrapped note fits.
        add("",note);table.RowStyles[table.RowCount-1].Height=80;
        var ok=new Button{Text=L.T("Spremi postavke"),Height=48,Dock=DockStyle.Fill,BackColor=Color.Teal,ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Margin=new Padding(16,6,16,6)};
        // Moving the table into a second layout keeps the save button in a fixed 60-pixel row
        // below the scrolling settings.
        Controls.Remove(table);var bottomLayout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,Margin=Padding.Empty};bottomLayout.RowStyles.Add(new RowStyle(SizeType.Percent,100));bottomLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,60));bottomLayout.Controls.Add(table,0,0);bottomLayout.Controls.Add(ok,0,1);Controls.Add(bottomLayout);
        // Both margins must leave at least 15 mm of width and 20 mm of height; a 58 mm paper with
        // margin 22 gives 59, so 58 fails.
        ok.Click+=delegate{Uri address;if(!Uri.TryCreate(url.Text.Trim(),UriKind.Absolute,out address)||(address.Scheme!="https"&&address.Scheme!="http")){MessageBox.Show(L.T("Unesite HTTP ili HTTPS adresu."));return;}if(width.Value<=margin.Value*2+15||height.Value<=margin.Value*2+20){MessageBox.Show(L.T("Margine su prevelike za odabrani papir."));return;}if(language.SelectedItem==null){MessageBox.Show(L.T("Odaberite jezik i osvježite popis jezika."));return;}
            // Printer index 0 is stored as an empty string, and paper or sound with no selection
            // default to the first custom or sound entry.
            Value=new Settings{Language=((ClientLanguage)language.SelectedItem).code,Url=url.Text.Trim(),Token=token.Text.Trim(),Printer=printer.SelectedIndex==0?"":(printer.SelectedItem as string??""),PdfDirectory=pdfFolder.Text.Trim(),Paper=paper.SelectedItem as string??"Prilagođeno",Sound=sound.SelectedItem as string??"Jednom",Width=(int)width.Value,Height=(int)height.Value,Margin=(int)margin.Value,FontSize=(int)font.Value,Interval=(int)interval.Value,Copies=(int)copies.Value,LocalHttp=http.Checked,AutoStart=auto.Checked};DialogResult=DialogResult.OK;Close();};
    }
}
}

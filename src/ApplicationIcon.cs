using System.Drawing;

namespace ConnectOrderPrint
{
    /// <summary>
    /// The program's icon for the window, the settings dialog and the tray. The embedded art is a
    /// plain placeholder.
    /// </summary>
    public static class ApplicationIcon
    {
        public static readonly Icon Value = new Icon(typeof(ApplicationIcon).Assembly.GetManifestResourceStream("ConnectOrderPrint.ConnectOrderPrint.ico"));
    }
}

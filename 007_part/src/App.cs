using System;

/// <summary>
/// Windows Forms needs the UI thread in a single-threaded apartment.
/// </summary>
internal static class App
{
    [STAThread]
    static void Main()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        // Must run before any window exists; calling it after a control is created throws.
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        System.Windows.Forms.Application.Run(new MainForm());
    }
}

// ---------------------------------------------------------------- model
internal class Zone
{
    /// <summary>
    /// Held in art coordinates; MainForm scales it when hit testing.
    /// </summary>
    public System.Drawing.RectangleF R;
    public string Url, Action;
    public Zone(float x, float y, float w, float h, string url, string action)
    {
        R = new System.Drawing.RectangleF(x, y, w, h);
        Url = url; Action = action;
    }
}

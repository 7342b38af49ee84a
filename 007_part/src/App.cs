/*
 * Runs the launcher window on an STA thread, and defines Zone: a clickable art-space rectangle
 * carrying a URL or a named action that the window's click handling dispatches.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal static class App
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
    }
}

// ---------------------------------------------------------------- model
internal class Zone
{
    public RectangleF Rect;
    public string Url, Action;
    public Zone(float x, float y, float w, float h, string url, string action)
    {
        Rect = new RectangleF(x, y, w, h);
        Url = url; Action = action;
    }
}

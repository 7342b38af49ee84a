namespace Brivilix.Launcher.Windows;

/// <summary>
/// The start-up settings that .NET 6+ generates for Windows Forms, written out for net48.
/// </summary>
internal static class ApplicationConfiguration
{
    internal static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

/*
 * Program's Main builds an Avalonia app with platform detection and runs it under the classic
 * desktop lifetime, returning its exit code. App loads the Fluent theme and opens MainWindow as
 * the main window.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace Demigod;

internal sealed class App : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        // The dark variant keeps the fluent controls readable on the window's own dark colours.
        RequestedThemeVariant = ThemeVariant.Dark;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // A MainWindow is created only under a classic desktop lifetime; any other lifetime gets
        // no window.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) desktop.MainWindow = new MainWindow();
        base.OnFrameworkInitializationCompleted();
    }
}

internal static class Program
{
    [System.STAThread]
    private static int Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect();
}

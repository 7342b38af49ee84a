/*
 * Starts the Windows Forms launcher in the saved language. With exactly the arguments
 * "--smoke-test <dir>", it instead renders every locale and screen pair to PNG files, writes their
 * reports to report.json and exits. Failures return exit code 1.
 */
using System.Text.Json;

namespace Brivilix.Launcher.Windows;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        try
        {
            var locale = new LauncherLocale(AppContext.BaseDirectory);
            if (args is { Length: 2 } && args[0] == "--smoke-test")
            {
                var directory = args[1];
                Directory.CreateDirectory(directory);
                var reports = new List<object>();
                foreach (var language in LauncherLocale.Names.Keys)
                {
                    string[] screens = ["login", "register", "account", "account-mfa", "mfa-setup", "mfa-enroll", "mfa-enabled", "mfa-recovery"];
                    foreach (var screen in screens)
                    {
                        // Each language and screen pair gets its own probe-mode form, which the
                        // using declaration disposes once its preview is rendered.
                        using var form = new LauncherForm(locale, language, probe: true);
                        reports.Add(form.RenderPreview(screen, Path.Combine(directory, $"{language}-{screen}.png")));
                    }
                }
                File.WriteAllText(Path.Combine(directory, "report.json"), JsonSerializer.Serialize(reports, new JsonSerializerOptions { WriteIndented = true }));
                return 0;
            }

            Application.Run(new LauncherForm(locale, LauncherSettings.Load().DisplayLanguage));
            return 0;
        }
        catch (Exception exception)
        {
            // This checks Contains rather than the argument count, so a run that passed
            // --smoke-test with a different number of arguments also reports its error on stderr.
            if (args.Contains("--smoke-test")) Console.Error.WriteLine(exception);
            else MessageBox.Show(exception.Message, "Brivilix", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}

/*
 * Tests the launcher window: a smoke-test run of the executable, switching the language, the
 * register checks, errors raised during an action and while closing, and reading locale catalogs.
 * Controls are found by name. Reflection reaches private members where a test must call an action
 * or inject an API session and a faulted operation.
 */
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Text.Json;
using Brivilix.Launcher.Windows;

namespace Brivilix.Launcher.Tests;

public class LauncherWindowTests
{
    /// <summary>
    /// Runs once before any test in the class, so all of them share one temporary folder through
    /// this variable.
    /// </summary>
    static LauncherWindowTests() => Environment.SetEnvironmentVariable("BRIVILIX_DATA_DIRECTORY", Temp.Directory());

    /// <summary>
    /// Searches nested controls too; Single fails unless exactly one control has the name.
    /// </summary>
    static T Find<T>(Control form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

    [Fact]
    public void SmokeTestRendersEveryLanguageAndScreen()
    {
        var directory = Temp.Directory();
        // The executable renders its screens in each language into the given folder and writes
        // report.json there.
        using var run = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Brivilix.exe"), $"--smoke-test \"{directory}\"") { UseShellExecute = false })!;
        Assert.True(run.WaitForExit(120_000));
        Assert.Equal(0, run.ExitCode);
        using var report = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, "report.json")));
        // 24 report entries are expected, with one PNG for each.
        Assert.Equal(24, report.RootElement.GetArrayLength());
        Assert.Equal(24, Directory.GetFiles(directory, "*.png").Length);
        Assert.Contains(report.RootElement.EnumerateArray(), r => r.GetProperty("language").GetString() == "ru" && r.GetProperty("screen").GetString() == "mfa-recovery");
    }

    [Fact]
    public void LanguageButtonSavesTheLanguageAndRerendersTheForm()
    {
        var locale = new LauncherLocale(AppContext.BaseDirectory);
        using var form = new LauncherForm(locale, LauncherSettings.Load().DisplayLanguage);
        form.Show();
        // A click saves the choice to the settings file and redraws the texts at once.
        Find<Button>(form, "language-ru").PerformClick();
        Assert.Equal("ru", LauncherSettings.Load().DisplayLanguage);
        Assert.Equal("Войти", Find<Button>(form, "sign-in").Text);
        Assert.Equal("Язык интерфейса", Find<Label>(form, "language-label").Text);
        Find<Button>(form, "language-en").PerformClick();
        Assert.Equal("Sign in", Find<Button>(form, "sign-in").Text);
        // An unknown saved language, like an unreadable file, falls back to Turkish.
        File.WriteAllText(Path.Combine(LauncherSettings.DataDirectory, "launcher.json"), "{\"DisplayLanguage\":\"de\"}");
        Assert.Equal("tr", LauncherSettings.Load().DisplayLanguage);
        File.WriteAllText(Path.Combine(LauncherSettings.DataDirectory, "launcher.json"), "{");
        Assert.Equal("tr", LauncherSettings.Load().DisplayLanguage);
    }

    [Fact]
    public void RegisterNeedsAValidNameEmailAndMatchingLongPassword()
    {
        using var form = new LauncherForm(new LauncherLocale(AppContext.BaseDirectory), "en", probe: false);
        form.Show();
        Find<Button>(form, "mode-register").PerformClick();
        var register = Find<Button>(form, "register");
        Find<TextBox>(form, "register-username").Text = "traveller_1";
        Find<TextBox>(form, "register-email").Text = "traveller@game.example";
        Find<TextBox>(form, "login-password").Text = "a long enough password";
        // The confirmation differs only in the case of one letter, and that counts as a mismatch.
        Find<TextBox>(form, "register-password-confirmation").Text = "a long enough passworD";
        Assert.False(register.Enabled);
        Find<TextBox>(form, "register-password-confirmation").Text = "a long enough password";
        Assert.True(register.Enabled);
        // A name that starts with a digit is refused.
        Find<TextBox>(form, "register-username").Text = "1traveller";
        Assert.False(register.Enabled);
        Find<TextBox>(form, "register-username").Text = "traveller";
        // An email domain without a dot is refused.
        Find<TextBox>(form, "register-email").Text = "traveller@example";
        Assert.False(register.Enabled);
    }

    [Fact]
    public void AnyFailedActionIsShownAndClosingStillFinishes()
    {
        var platform = PlatformApiTests.Platform();
        var api = new PlatformApi("en", platform, new CookieContainer());
        // Signing in first gives the form a session that closing has to sign out.
        api.SignInAsync("traveller", "secret", "").Wait();
        var form = new LauncherForm(new LauncherLocale(AppContext.BaseDirectory), "en", probe: false);
        form.Show();
        Func<Task> diskFull = () => throw new IOException("disk full");
        // PerformAsync is private. A delegate that throws IOException must not fault the returned
        // task; the error shows up in the status label instead.
        var action = (Task)typeof(LauncherForm).GetMethod("PerformAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, [diskFull])!;
        Assert.Equal(TaskStatus.RanToCompletion, action.Status);
        Assert.Equal("The desktop client could not be started.", Find<Label>(form, "launcher-status").Text);
        // An operation that faulted anyway does not stop closing from signing out.
        typeof(LauncherForm).GetField("_api", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(form, api);
        typeof(LauncherForm).GetField("_operation", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(form, Task.FromException(new IOException("disk full")));
        form.Close();
        // Closing finishes asynchronously, so messages are pumped up to 100 times, 50 ms apart,
        // until the form is disposed.
        for (var i = 0; i < 100 && !form.IsDisposed; i++)
        {
            Application.DoEvents();
            Thread.Sleep(50);
        }
        Assert.True(form.IsDisposed);
        // The last platform call must be the logout.
        Assert.Equal("/api/logout", platform.Requests.Last().RequestUri!.AbsolutePath);
    }

    [Fact]
    public void LocaleReadsCatalogsAndOverrides()
    {
        var directory = Temp.Directory();
        Directory.CreateDirectory(Path.Combine(directory, "Locales"));
        Directory.CreateDirectory(Path.Combine(directory, "LauncherLocales"));
        foreach (var language in LauncherLocale.Names.Keys)
        {
            // Each language gets a catalog with a version and two launcher texts. Only en gets an
            // override file, which changes the cancel text.
            File.WriteAllText(Path.Combine(directory, "Locales", language + ".json"), $"{{\"version\":\"v-{language}\",\"launcher\":{{\"Giriş yap\":\"catalog-{language}\",\"İptal\":\"cancel-{language}\"}}}}");
            File.WriteAllText(Path.Combine(directory, "LauncherLocales", language + ".json"), language == "en" ? "{\"İptal\":\"Abort\"}" : "{}");
        }
        var locale = new LauncherLocale(directory);
        Assert.Equal("v-ru", locale.Version("ru"));
        Assert.Equal("catalog-en", locale.Text("Giriş yap", "en"));
        // For en the override wins over the catalog. ru keeps its catalog text, and an unknown key
        // comes back unchanged.
        Assert.Equal("Abort", locale.Text("İptal", "en"));
        Assert.Equal("cancel-ru", locale.Text("İptal", "ru"));
        Assert.Equal("Yok", locale.Text("Yok", "en"));
        File.Delete(Path.Combine(directory, "LauncherLocales", "ru.json"));
        // Without ru's override file, the constructor throws.
        Assert.Throws<FileNotFoundException>(() => new LauncherLocale(directory));
    }
}

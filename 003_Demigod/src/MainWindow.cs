/*
 * Builds the launcher's single Avalonia window entirely in code: it collects an account name and
 * password (plus email and confirmation in create mode), checks them, and then asks the shard for
 * a token and starts the Ultima Online client. The constructor loads the shared Config through
 * LauncherCore, and SetMode switches both the visible fields and the path PlayAsync takes.
 * PlayAsync makes sure a valid client folder is set, using PickClientAsync if needed. It then
 * validates the input, optionally posts a create request, requests a token, saves the name and
 * launches. ShowError is the common failure exit: it re-enables the play button and blocks on a
 * modal dialog. _config is mutated in several places and saved right after each change.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace Demigod;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Palette brushes are built once from hex strings by the Brush helper and shared by every
    /// control.
    /// </summary>
    private static readonly IBrush Ink = Brush("#120C08");
    private static readonly IBrush Leather = Brush("#4A3426");
    private static readonly IBrush Gold = Brush("#D4AF6A");
    private static readonly IBrush GoldBright = Brush("#F0D48A");
    private static readonly IBrush Parchment = Brush("#E8D7B8");
    private static readonly IBrush Field = Brush("#281C12");
    private static readonly Regex EmailRx = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.IgnoreCase);

    private readonly TextBlock _status, _pathLabel;
    private readonly Button _signInTab, _createTab;
    private readonly TextBlock _emailLabel;
    private readonly TextBox _email;
    private readonly TextBlock _userLabel;
    private readonly TextBox _username;
    private readonly TextBlock _passLabel;
    private readonly TextBox _password;
    private readonly TextBlock _confirmLabel;
    private readonly TextBox _confirm;
    private readonly Button _play, _changePath;
    private readonly StackPanel _fields;

    /// <summary>
    /// Loaded once in the constructor; PickClientAsync, PlayAsync and TryCreateShortcut change it
    /// and save it straight away.
    /// </summary>
    private readonly Config _config;
    /// <summary>
    /// Mirrors the selected tab; PlayAsync reads it to add the email and confirmation checks and
    /// the create request.
    /// </summary>
    private bool _creating;
    /// <summary>
    /// When true, OnClosing hides the window instead of letting it close.
    /// </summary>
    private bool _watching;

    public MainWindow()
    {
        // Must come first, because the account-name box and the path label below both read from
        // the config.
        _config = LauncherCore.LoadConfig();

        Title = "Demigod";
        Width = 560;
        Height = 620;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Ink;
        FontFamily = new FontFamily("Times New Roman, Times, Palatino, serif");
        FontSize = 16;

        string icon = Path.Combine(AppContext.BaseDirectory, "shield.png");
        // The icon is set only when shield.png sits beside the executable; otherwise the platform
        // default stays.
        if (File.Exists(icon)) Icon = new WindowIcon(icon);

        var title = new TextBlock
        {
            Text = "DEMIGOD",
            Foreground = GoldBright,
            FontSize = 32,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 16, 0, 0),
        };
        var subtitle = new TextBlock
        {
            Text = "FREESHARD",
            Foreground = Gold,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 8),
        };

        _status = new TextBlock
        {
            Text = "Sign in or create an account to enter.",
            Foreground = Parchment,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(24, 0, 24, 6),
        };

        _pathLabel = new TextBlock
        {
            Foreground = Brush("#B4A078"),
            FontFamily = new FontFamily("Menlo, Consolas, monospace"),
            FontSize = 11,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(16, 0, 16, 8),
        };

        _signInTab = Tab("SIGN IN");
        _createTab = Tab("CREATE ACCOUNT");
        _signInTab.Click += (_, _) => SetMode(false);
        _createTab.Click += (_, _) => SetMode(true);

        var tabs = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 12,
            Margin = new Thickness(0, 4, 0, 10),
            Children = { _signInTab, _createTab },
        };

        _emailLabel = Label("Email");
        _email = Box();
        _userLabel = Label("Account name");
        _username = Box();
        // Prefills the name of the last account that got a token; a null stored name becomes an
        // empty box.
        _username.Text = _config.LastUsername ?? "";
        _passLabel = Label("Password");
        _password = Box();
        _password.PasswordChar = '•';
        _confirmLabel = Label("Confirm password");
        _confirm = Box();
        _confirm.PasswordChar = '•';

        // All four label/box pairs are always present; SetMode only toggles the visibility of the
        // email and confirm pairs.
        _fields = new StackPanel
        {
            Spacing = 4,
            Width = 320,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                _emailLabel, _email,
                _userLabel, _username,
                _passLabel, _password,
                _confirmLabel, _confirm,
            },
        };

        _play = new Button
        {
            Content = "SIGN IN & PLAY",
            HorizontalAlignment = HorizontalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Width = 260,
            Height = 48,
            Margin = new Thickness(0, 14, 0, 0),
            FontSize = 18,
            FontWeight = FontWeight.Bold,
            Background = Leather,
            Foreground = GoldBright,
            BorderBrush = Gold,
            BorderThickness = new Thickness(2),
        };
        _play.Click += async (_, _) => await PlayAsync();

        _changePath = new Button
        {
            Content = "Choose Ultima Online 7.0.20 folder",
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = Brushes.Transparent,
            Foreground = Gold,
            BorderThickness = new Thickness(0),
            Margin = new Thickness(0, 6, 0, 0),
        };
        _changePath.Click += async (_, _) => await PickClientAsync();

        var note = new TextBlock
        {
            Text = $"Two accounts per person  ·  {Shard.Host}:{Shard.Port}",
            Foreground = Brush("#8C785A"),
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 16, 0, 12),
        };

        var root = new StackPanel
        {
            Children = { title, subtitle, _status, _pathLabel, tabs, _fields, _play, _changePath, note },
        };

        // The window cannot be resized, so the scroll viewer keeps every control reachable if the
        // content grows past 620 pixels.
        Content = new ScrollViewer { Content = root };

        RefreshPathLabel();
        // Order matters: SetMode writes the sign-in prompt into _status, and the check just below
        // may then replace it with the folder prompt.
        SetMode(false);

        if (!LauncherCore.IsValidUoPath(LauncherCore.ResolvedUoPath(_config)))
            _status.Text = "First, point this at your Ultima Online 7.0.20 files.";
    }

    /// <summary>
    /// Parses the hex string on every call, so SetMode allocates a fresh dim brush each time the
    /// mode changes.
    /// </summary>
    private static IBrush Brush(string hex) => new SolidColorBrush(Color.Parse(hex));

    private static Button Tab(string text) => new()
    {
        Content = text,
        Width = 200,
        Height = 36,
        Background = Leather,
        Foreground = GoldBright,
        BorderBrush = Gold,
        BorderThickness = new Thickness(2),
    };

    private static TextBlock Label(string text) => new()
    {
        Text = text,
        Foreground = Gold,
        Margin = new Thickness(0, 6, 0, 0),
    };

    private static TextBox Box() => new()
    {
        Background = Field,
        Foreground = Parchment,
        BorderBrush = Gold,
        CaretBrush = Parchment,
    };

    private void SetMode(bool create)
    {
        _creating = create;
        _emailLabel.IsVisible = _email.IsVisible = create;
        _confirmLabel.IsVisible = _confirm.IsVisible = create;
        _play.Content = create ? "CREATE & PLAY" : "SIGN IN & PLAY";
        // The active tab gets the gold border and the other one a dimmer brown, so the selected
        // mode stays visible.
        _signInTab.BorderBrush = create ? Brush("#503C28") : Gold;
        _createTab.BorderBrush = create ? Gold : Brush("#503C28");
        _status.Text = create
            ? "New account: email, a unique name, and a password. Two accounts each."
            : "Sign in with your Demigod account.";
    }

    private async Task PlayAsync()
    {
        if (!LauncherCore.IsValidUoPath(LauncherCore.ResolvedUoPath(_config)))
        {
            // If the picker is cancelled or an unsuitable folder is chosen, nothing is validated
            // or sent.
            if (!await PickClientAsync()) return;
        }

        // The name and email are trimmed, but the password is not, so leading or trailing spaces
        // count as characters.
        string username = _username.Text?.Trim() ?? "";
        string password = _password.Text ?? "";
        string email = (_email.Text ?? "").Trim();

        // Both bounds are inclusive: "abc" and a 16-character name pass, while "ab" or a
        // 17-character name is rejected.
        if (username.Length is < 3 or > 16)
        {
            await ShowError("Account names are 3–16 characters.");
            return;
        }

        // Accepts 6 to 20 characters inclusive; a 5-character password stops here.
        if (password.Length is < 6 or > 20)
        {
            await ShowError("Passwords must be 6–20 characters.");
            return;
        }

        if (_creating)
        {
            if (!EmailRx.IsMatch(email))
            {
                await ShowError("Enter a valid email address.");
                return;
            }
            // Only create mode compares against the confirm box; sign-in ignores it.
            if (password != (_confirm.Text ?? ""))
            {
                await ShowError("The passwords do not match.");
                return;
            }
        }

        // Disabled to stop double submission; only ShowError re-enables it, so after a successful
        // launch it stays disabled.
        _play.IsEnabled = false;
        _status.Text = _creating ? "Creating your account…" : "Signing in…";

        try
        {
            ApiReply? reply;

            if (_creating)
            {
                // Sends action "create" with the name, password and email; a null reply or Ok
                // false shows the server's error, or the fallback text.
                reply = await LauncherCore.PostApiAsync(Shard.AccountApi,
                    new { action = "create", username, password, email });
                if (reply == null || !reply.Ok)
                {
                    await ShowError(reply?.Error ?? "The shard did not accept that request.");
                    return;
                }
            }

            // Both modes end up here, so a newly created account is signed in straight away with
            // the same credentials.
            reply = await LauncherCore.RequestTokenAsync(username, password, true);
            // A reply that reports success but carries a blank token is still treated as a failed
            // sign-in.
            if (reply == null || !reply.Ok || string.IsNullOrWhiteSpace(reply.Token))
            {
                await ShowError(reply?.Error ?? "Unable to sign in.");
                return;
            }

            // The name is remembered only once a token has been issued, so failed attempts never
            // overwrite it.
            _config.LastUsername = username;
            LauncherCore.SaveConfig(_config);

            _status.Text = "Opening the gates…";
            // The server may redirect; an empty Host falls back to Shard.Host. A Port of 0 or less
            // falls back to Shard.Port, while for example 2593 becomes "2593".
            string host = string.IsNullOrWhiteSpace(reply.Host) ? Shard.Host : reply.Host!;
            string port = reply.Port > 0 ? reply.Port.ToString() : Shard.Port;

            if (LauncherCore.TryLaunch(username, reply.Token, host, port,
                    LauncherCore.ResolvedUoPath(_config), out var process, out var spawnError))
            {
                // Shortcuts are attempted only after the client process has started.
                TryCreateShortcut();
                // If the reply gives no positive ExpiresIn, Shard.TokenSeconds is used instead.
                int expires = reply.ExpiresIn > 0 ? reply.ExpiresIn : Shard.TokenSeconds;
                // Hands the started process, the token and the lifetime in seconds on to
                // WatchLoginThenExit.
                WatchLoginThenExit(process!, reply.Token, expires);
            }
            else
            {
                await ShowError(spawnError!);
            }
        }
        catch (Exception ex)
        {
            // Exceptions thrown by the create, token or launch calls end up in the status line and
            // the dialog with their message.
            await ShowError($"Could not reach the shard: {ex.Message}");
        }
    }

    /// <summary>
    /// Shared failure exit: it restores the play button, puts the message in the status line, and
    /// awaits a modal copy of it until OK or close.
    /// </summary>
    private async Task ShowError(string message)
    {
        _play.IsEnabled = true;
        _status.Text = message;

        var ok = new Button
        {
            Content = "OK",
            HorizontalAlignment = HorizontalAlignment.Center,
            Width = 100,
            Background = Leather,
            Foreground = GoldBright,
        };
        var box = new Window
        {
            Title = "Demigod",
            Width = 440,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Ink,
        };
        box.Content = new StackPanel
        {
            Margin = new Thickness(18),
            Spacing = 14,
            Children =
            {
                new TextBlock { Text = message, Foreground = Parchment, TextWrapping = TextWrapping.Wrap },
                ok,
            },
        };

        ok.Click += (_, _) => box.Close();
        // Modal to this window and centred on it; the awaiting caller resumes only after the
        // dialog closes.
        await box.ShowDialog(this);
    }

    /// <summary>
    /// Returns true only when the chosen file's folder passes IsValidUoPath and has been saved to
    /// the config.
    /// </summary>
    private async Task<bool> PickClientAsync()
    {
        var picked = await StorageProvider.OpenFilePickerAsync(new()
        {
            Title = "Select your Ultima Online 7.0.20 client.exe",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Ultima Online client") { Patterns = new[] { "client.exe" } },
                new FilePickerFileType("All files") { Patterns = new[] { "*" } },
            },
        });

        // A cancelled picker yields an empty list; it returns false with no error dialog.
        if (picked.Count == 0) return false;

        // A file with no local path gives null, so the folder is null and goes to the validity
        // check as such.
        string? file = picked[0].TryGetLocalPath();
        string? folder = string.IsNullOrWhiteSpace(file) ? null : Path.GetDirectoryName(file);

        if (!LauncherCore.IsValidUoPath(folder))
        {
            await ShowError("That folder does not look like Ultima Online 7.0.20.");
            return false;
        }

        // The folder that contains client.exe is stored, not the file itself, and the label is
        // refreshed after saving.
        _config.UoPath = folder;
        LauncherCore.SaveConfig(_config);
        RefreshPathLabel();
        return true;
    }

    /// <summary>
    /// Shows the resolved folder or a placeholder, and captions the folder button; a bundled client
    /// takes priority over the validity of the folder.
    /// </summary>
    private void RefreshPathLabel()
    {
        string path = LauncherCore.ResolvedUoPath(_config);
        _pathLabel.Text = string.IsNullOrWhiteSpace(path)
            ? "No client folder chosen yet"
            : path;
        _changePath.Content = LauncherCore.IsBundledClient
            ? "Using included Demigod client"
            : LauncherCore.IsValidUoPath(path)
                ? "Change Ultima Online folder"
                : "Choose Ultima Online 7.0.20 folder";
    }

    // Put the app on the Desktop and in ~/Applications, once, as a symlink.
    private void TryCreateShortcut()
    {
        // If MacAppBundle is null the flag stays false, so the attempt is repeated after each
        // later launch.
        if (_config.ShortcutCreated || LauncherCore.MacAppBundle == null) return;

        try
        {
            string source = LauncherCore.MacAppBundle!;
            // For example "/x/Demigod.app" gives "Demigod.app" as the link name in both folders.
            string name = Path.GetFileName(source);

            void Link(string folder)
            {
                // Creates ~/Applications when it does not exist yet; it is harmless when the
                // folder is already there.
                Directory.CreateDirectory(folder);
                string dest = Path.Combine(folder, name);

                // Never replace a real copy the player put there themselves.
                if (string.Equals(Path.GetFullPath(dest), Path.GetFullPath(source), StringComparison.Ordinal)) return;
                // Anything already present under that name, including a link from an earlier run,
                // is left in place.
                if (File.Exists(dest) || Directory.Exists(dest)) return;

                // The link points at the bundle's current location, so moving the bundle later
                // leaves a dangling link.
                File.CreateSymbolicLink(dest, source);
            }

            Link(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            Link(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Applications"));

            // The flag is set only when both links ran without throwing; any exception skips this,
            // and the next launch tries again.
            _config.ShortcutCreated = true;
            LauncherCore.SaveConfig(_config);
        }
        catch
        {
            // Best effort only.
        }
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // While watching the login, hide the window instead of closing it.
        if (_watching)
        {
            // Cancelling keeps the window object and the process alive, and Hide removes the
            // window from view.
            e.Cancel = true;
            Hide();
            return;
        }

        // When not watching, closing proceeds normally.
        base.OnClosing(e);
    }
}

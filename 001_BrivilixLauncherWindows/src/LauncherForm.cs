/*
 * Runs a desktop launcher window where a user signs in or registers, manages the password and
 * two-step verification, and starts or stops the game client. BuildShell builds a fixed five-row
 * frame once. Render then clears the scrolling content panel and rebuilds it from the state fields
 * every time that state changes. Each action button runs its work through PerformAsync, which sets
 * _busy, turns any error into a status message and re-renders. A launch passes a bootstrap byte
 * array to WatchGameAsync, which waits for the game, refreshes the account and wipes the array.
 * Closing is held back until pending work and logout finish; RenderPreview, allowed only in probe
 * mode, fakes screens to check controls and save a screenshot.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Brivilix.Launcher.Windows;

internal sealed class LauncherForm : Form
{
    private static readonly Color Background = Color.FromArgb(13, 20, 17);
    private static readonly Color Surface = Color.FromArgb(25, 33, 28);
    private static readonly Color Gold = Color.FromArgb(219, 189, 125);
    private static readonly Color Muted = Color.FromArgb(177, 186, 178);

    /// <summary>
    /// Translation source; every label, button, tab and status text goes through T, which looks the
    /// text up for the current _language.
    /// </summary>
    private readonly LauncherLocale _locales;
    /// <summary>
    /// Probe mode suppresses side effects: action buttons do nothing, the language choice is not
    /// saved and social links do not open.
    /// </summary>
    private readonly bool _probe;
    /// <summary>
    /// Its token is passed to every platform call and to the game run, and it is cancelled when the
    /// window closes or is disposed.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly GameProcess _game = new();
    /// <summary>
    /// Maps control Name to text box for the current render only. Render clears it, so Value sees
    /// only fields on the screen now shown.
    /// </summary>
    private readonly Dictionary<string, TextBox> _fields = [];
    /// <summary>
    /// Each action button paired with its extra enabled rule; UpdateEnabled re-evaluates all of
    /// them after every text change.
    /// </summary>
    private readonly List<(Button Button, Func<bool> Enabled)> _buttons = [];
    private readonly TableLayoutPanel _root = new();
    private readonly FlowLayoutPanel _content = new();
    private readonly Label _status = new();
    private readonly TableLayoutPanel _languages = new();

    /// <summary>
    /// Set when a sign-in or registration starts and reset to null on failure or sign-out; a
    /// non-null Account here decides whether the account panel is shown.
    /// </summary>
    private PlatformApi? _api;
    /// <summary>
    /// Filled only by RenderPreview, so probe screens can show the account panel without a real
    /// session.
    /// </summary>
    private PlatformAccount? _previewAccount;
    /// <summary>
    /// Non-null between MFA setup and enable or cancel; while set, MfaPanel shows the QR code and
    /// secret instead of the setup form.
    /// </summary>
    private MfaEnrollment? _enrollment;
    /// <summary>
    /// Shown once after MFA is enabled, until the user dismisses them or signs out.
    /// </summary>
    private string[] _recoveryCodes = [];
    private string _language;
    private string _identity = "";
    private string _username = "";
    private string _email = "";
    private bool _register;
    private bool _mfaTab;
    /// <summary>
    /// True while an action or the post-game refresh runs; disables the whole content panel and
    /// language buttons.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// True from a completed launch until WatchGameAsync ends; it swaps the launch button for a
    /// stop button and disables inputs and tabs.
    /// </summary>
    private bool _running;
    /// <summary>
    /// _message and _failed keep the untranslated status text and its error flag, so Render can
    /// show the same status again after a language change.
    /// </summary>
    private bool _failed;
    private bool _closing;
    private string _message =
        "Giriş yaptıktan sonra oyunu başlatabilir veya hesabınızı yönetebilirsiniz.";
    /// <summary>
    /// Holds only the most recent PerformAsync task, which OnClosing waits for.
    /// </summary>
    private Task? _operation;
    private Task? _gameTask;

    /// <summary>
    /// A real session's account takes priority over the preview account.
    /// </summary>
    private PlatformAccount? Account => _api?.Account ?? _previewAccount;

    internal LauncherForm(
        LauncherLocale locales,
        string language,
        bool probe = false)
    {
        _locales = locales;
        // An unknown language code falls back to "tr".
        _language = LauncherLocale.Names.ContainsKey(language)
            ? language
            : "tr";
        _probe = probe;
        Text = "Brivilix";
        Name = "brivilix-launcher";
        BackColor = Background;
        ForeColor = Color.WhiteSmoke;
        Font = new Font("Segoe UI", 10f);
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(640, 850);
        MinimumSize = new Size(580, 740);
        StartPosition = FormStartPosition.CenterScreen;
        Icon = new Icon(Path.Combine(AppContext.BaseDirectory, "Brivilix.ico"));
        // BuildShell must come first, since Render looks up the subtitle and language label by
        // name and indexes the first match.
        BuildShell();
        Render();
        FormClosing += OnClosing;
    }

    /// <summary>
    /// Every piece of Turkish text in this form is passed as the key here.
    /// </summary>
    private string T(string key) => _locales.Text(key, _language);

    private void BuildShell()
    {
        _root.Dock = DockStyle.Fill;
        _root.Padding = new Padding(26);
        _root.ColumnCount = 1;
        _root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Rows from top: 106 px branding, 72 px language buttons, the account panel filling the
        // rest, 62 px status line, 64 px footer.
        _root.RowCount = 5;
        foreach (var height in new[] { 106f, 72f })
        {
            _root.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        }

        _root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
        _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
        Controls.Add(_root);

        var branding = Column();
        branding.Dock = DockStyle.Fill;
        var logo = new PictureBox
        {
            Name = "brivilix-logo",
            AccessibleName = "Brivilix",
            Size = new Size(276, 59),
            Image = Image.FromFile(Path.Combine(
                AppContext.BaseDirectory,
                "brivilix-logo.png")),
            SizeMode = PictureBoxSizeMode.Zoom,
        };
        var logoRow = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(0),
        };
        logoRow.Controls.Add(logo);
        // The DEV badge is added next to the logo only in a development environment.
        if (LauncherEnvironment.IsDevelopment)
        {
            var development = Label("DEV");
            development.ForeColor = Gold;
            development.Name = "development-badge";
            development.Margin = new Padding(22, 15, 0, 0);
            logoRow.Controls.Add(development);
        }

        branding.Controls.Add(logoRow);

        var subtitle = Label("Hesabınla Britannia’ya dön");
        subtitle.Name = "welcome-subtitle";
        branding.Controls.Add(subtitle);
        _root.Controls.Add(branding, 0, 0);

        var languageGroup = Column();
        languageGroup.Dock = DockStyle.Fill;
        var languageLabel = Label("Görüntüleme dili");
        languageLabel.Name = "language-label";
        languageGroup.Controls.Add(languageLabel);

        _languages.Name = "display-language";
        _languages.Height = 42;
        _languages.Margin = new Padding(0);
        _languages.ColumnCount = 3;
        _languages.RowCount = 1;
        // Three equal columns; RenderPreview checks for exactly three language buttons.
        for (var index = 0; index < 3; index++)
        {
            _languages.ColumnStyles.Add(
                new ColumnStyle(SizeType.Percent, 100f / 3));
        }

        // The language grid is not docked, so its width follows the auto-sized group by hand.
        languageGroup.SizeChanged += (_, _) =>
            _languages.Width = languageGroup.ClientSize.Width;
        // The button Tag keeps the language code so Render can highlight the selected one.
        foreach (var (code, label) in LauncherLocale.Names)
        {
            var button = NewButton(label, $"language-{code}");
            button.Dock = DockStyle.Fill;
            button.Margin = new Padding(0, 0, 6, 6);
            button.Tag = code;
            button.Click += (_, _) =>
            {
                // The language is locked while an action runs or someone is signed in.
                if (_busy || Account is not null)
                {
                    return;
                }

                _language = code;
                if (!_probe)
                {
                    // The choice is saved through LauncherSettings so later starts reuse it,
                    // except in probe mode.
                    new LauncherSettings(_language).Save();
                }

                Render();
            };
            _languages.Controls.Add(button);
        }

        languageGroup.Controls.Add(_languages);
        _root.Controls.Add(languageGroup, 0, 1);

        _content.Name = "account-panel";
        _content.Dock = DockStyle.Fill;
        _content.FlowDirection = FlowDirection.TopDown;
        _content.WrapContents = false;
        _content.AutoScroll = true;
        _content.Padding = new Padding(18);
        _content.BackColor = Surface;
        _content.BorderStyle = BorderStyle.FixedSingle;
        // Rewidths the current controls whenever the panel resizes, not only on Render.
        _content.SizeChanged += (_, _) => FitContent();
        _root.Controls.Add(_content, 0, 2);

        _status.Name = "launcher-status";
        _status.Dock = DockStyle.Fill;
        _status.Padding = new Padding(0, 14, 0, 0);
        _status.ForeColor = Muted;
        _root.Controls.Add(_status, 0, 3);

        var footer = Column();
        footer.Dock = DockStyle.Fill;
        var socialLinks = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
        };
        foreach (var (name, url, id) in new[]
            {
                ("X / Twitter", "https://x.com/examplegame", "social-twitter"),
                ("Instagram", "https://www.instagram.com/examplegame/", "social-instagram"),
                ("Discord", "https://dc.game.example", "social-discord"),
            })
        {
            var link = new LinkLabel
            {
                Text = name,
                Name = id,
                AutoSize = true,
                LinkColor = Gold,
                ActiveLinkColor = Color.White,
                Margin = new Padding(0, 0, 28, 10),
            };
            link.LinkClicked += (_, _) =>
            {
                // In probe mode the link is inert; otherwise the URL opens through the shell.
                if (!_probe)
                {
                    Process.Start(new ProcessStartInfo(url)
                    {
                        UseShellExecute = true,
                    });
                }
            };
            socialLinks.Controls.Add(link);
        }

        footer.Controls.Add(socialLinks);
        // ToString(3) keeps three version parts; a missing version contributes an empty string to
        // the concatenation.
        var version = Label(
            "Brivilix Desktop " +
            typeof(LauncherForm).Assembly.GetName().Version?.ToString(3) +
            " · Windows");
        version.Font = new Font(Font.FontFamily, 8f);
        footer.Controls.Add(version);
        _root.Controls.Add(footer, 0, 4);
    }

    /// <summary>
    /// Auto-sizing top-down stack used for branding, the language group, the footer and each
    /// label-plus-input row.
    /// </summary>
    private static FlowLayoutPanel Column() => new()
    {
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        Margin = new Padding(0),
    };

    /// <summary>
    /// The text always goes through T, so callers pass locale keys, including the username and
    /// email from AccountPanel.
    /// </summary>
    private Label Label(string key) => new()
    {
        Text = T(key),
        AutoSize = true,
        ForeColor = Muted,
        BackColor = Color.Transparent,
        Margin = new Padding(0, 0, 0, 7),
    };

    /// <summary>
    /// Static and untranslated; callers translate the text before passing it in, except the
    /// language names.
    /// </summary>
    private static Button NewButton(string text, string id) => new()
    {
        Text = text,
        Name = id,
        AccessibleName = text,
        Height = 42,
        FlatStyle = FlatStyle.Flat,
        BackColor = Surface,
        ForeColor = Gold,
        UseVisualStyleBackColor = false,
        Margin = new Padding(0, 0, 8, 10),
        Cursor = Cursors.Hand,
    };

    private void Add(Control control) => _content.Controls.Add(control);

    /// <summary>
    /// Builds a label and a text box in one row and registers the box under its id. An id can
    /// appear only once per render, since Dictionary.Add throws on a repeat.
    /// </summary>
    private TextBox Field(
        string key,
        string id,
        bool secret = false,
        string value = "")
    {
        var row = Column();
        row.Margin = new Padding(0, 0, 0, 10);
        row.Controls.Add(Label(key));
        var field = new TextBox
        {
            Name = id,
            AccessibleName = T(key),
            Text = value,
            UseSystemPasswordChar = secret,
            BackColor = Background,
            ForeColor = Color.WhiteSmoke,
            BorderStyle = BorderStyle.FixedSingle,
            MaxLength = secret ? 128 : 254,
            Margin = new Padding(0),
            Font = new Font(Font.FontFamily, 11f),
        };
        _fields.Add(id, field);
        // Any edit re-evaluates the button rules, so a button becomes usable as soon as its inputs
        // qualify.
        field.TextChanged += (_, _) => UpdateEnabled();
        row.Controls.Add(field);
        // Input rows stay read-only in effect while the game runs.
        row.Enabled = !_running;
        Add(row);
        return field;
    }

    /// <summary>
    /// Adds an action button whose click starts PerformAsync. Without its own rule, the button is
    /// enabled only while no game runs; _busy is always checked in addition.
    /// </summary>
    private Button Action(
        string key,
        string id,
        Func<Task> action,
        Func<bool>? enabled = null,
        bool primary = false)
    {
        var button = NewButton(T(key), id);
        if (primary)
        {
            button.BackColor = Gold;
            button.ForeColor = Background;
            button.Font = new Font(Font, FontStyle.Bold);
        }

        button.Click += (_, _) =>
        {
            // A click while busy is ignored, so two operations never overlap through these
            // buttons.
            if (!_probe && !_busy)
            {
                _operation = PerformAsync(action);
            }
        };
        _buttons.Add((button, enabled ?? (() => !_running)));
        Add(button);
        return button;
    }

    /// <summary>
    /// Two-button switch where the selected tab is drawn in the primary colours. A tab's Action
    /// only changes state, and the click then re-renders.
    /// </summary>
    private void Tabs(
        (string Label, string Id, bool Selected, Action Action) first,
        (string Label, string Id, bool Selected, Action Action) second)
    {
        var tabs = new TableLayoutPanel
        {
            ColumnCount = 2,
            RowCount = 1,
            Height = 52,
            Margin = new Padding(0),
        };
        tabs.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        tabs.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        foreach (var tab in new[] { first, second })
        {
            var button = NewButton(T(tab.Label), tab.Id);
            button.Dock = DockStyle.Fill;
            if (tab.Selected)
            {
                button.BackColor = Gold;
                button.ForeColor = Background;
            }

            button.Click += (_, _) =>
            {
                if (!_busy && !_running)
                {
                    tab.Action();
                    Render();
                }
            };
            tabs.Controls.Add(button);
        }

        tabs.Enabled = !_running;
        Add(tabs);
    }

    /// <summary>
    /// Tears down and rebuilds the account panel from the current state, then re-applies the
    /// enabled rules and the stored status in the current language.
    /// </summary>
    private void Render()
    {
        SuspendLayout();
        _content.SuspendLayout();
        // Images are disposed first because disposing a PictureBox does not dispose the Image
        // assigned to it.
        foreach (var image in Descendants(_content)
                     .OfType<PictureBox>())
        {
            image.Image?.Dispose();
        }

        // Disposing a control removes it from its parent, so index 0 advances until the panel is
        // empty.
        while (_content.Controls.Count > 0)
        {
            _content.Controls[0].Dispose();
        }

        _fields.Clear();
        _buttons.Clear();
        // The previous accept button has just been disposed; only AuthenticationPanel sets a new
        // one.
        AcceptButton = null;
        foreach (Button button in _languages.Controls)
        {
            var selected = (string)button.Tag! == _language;
            button.BackColor = selected ? Gold : Surface;
            button.ForeColor = selected ? Background : Gold;
        }

        // These two shell labels are re-translated by name because BuildShell created them with
        // the old language.
        Controls.Find("welcome-subtitle", true)[0].Text =
            T("Hesabınla Britannia’ya dön");
        Controls.Find("language-label", true)[0].Text =
            T("Görüntüleme dili");
        var account = Account;
        if (account is null)
        {
            AuthenticationPanel();
        }
        else
        {
            AccountPanel(account);
        }

        // Runs while layout is suspended, so sizes are set once before the panel lays out.
        FitContent();
        _content.ResumeLayout(performLayout: true);
        ResumeLayout(performLayout: true);
        UpdateEnabled();
        // Re-applies the stored key so the status follows a language switch.
        Status(_message, _failed);
    }

    /// <summary>
    /// Widens every direct child to the panel's usable width. For example, a 600 px client width
    /// minus 36 px padding, a 17 px scroll bar and 4 px gives 543; the result is never below 200.
    /// </summary>
    private void FitContent()
    {
        const int minimumWidth = 200;
        var width = Math.Max(
            minimumWidth,
            _content.ClientSize.Width -
            _content.Padding.Horizontal -
            SystemInformation.VerticalScrollBarWidth -
            4);
        foreach (Control control in _content.Controls)
        {
            control.Width = width;
            if (control is Label label)
            {
                label.MaximumSize = new Size(width, 0);
            }

            // Buttons grow to fit wrapped text plus 18 px but never go under 42 px; text measuring
            // 40 px high over two lines gives 58 px.
            if (control is Button button)
            {
                button.Height = Math.Max(
                    42,
                    TextRenderer.MeasureText(
                        button.Text,
                        button.Font,
                        new Size(width - 20, 0),
                        TextFormatFlags.WordBreak).Height + 18);
            }

            // Field rows are panels, so their label and text box are widened too, and labels wrap
            // at that width.
            if (control is FlowLayoutPanel group)
            {
                foreach (Control child in group.Controls)
                {
                    child.Width = width;
                    if (child is Label childLabel)
                    {
                        childLabel.MaximumSize = new Size(width, 0);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Busy state overrides each button's own rule, and language buttons also lock once an account
    /// is present.
    /// </summary>
    private void UpdateEnabled()
    {
        _content.Enabled = !_busy;
        _languages.Enabled = !_busy && Account is null;
        foreach (var (button, enabled) in _buttons)
        {
            button.Enabled = !_busy && enabled();
        }
    }

    /// <summary>
    /// Stores the untranslated message and shows its translation; the launch progress reporter
    /// writes _status.Text directly, which leaves _message unchanged.
    /// </summary>
    private void Status(string message, bool failed = false)
    {
        _message = message;
        _failed = failed;
        _status.Text = T(message);
        _status.ForeColor = failed
            ? Color.FromArgb(255, 139, 124)
            : Muted;
    }

    /// <summary>
    /// Builds the sign-in or registration form from _register. Username, email and identity are
    /// cached in fields so they survive re-renders; password boxes are created empty each time.
    /// </summary>
    private void AuthenticationPanel()
    {
        Tabs(
            ("Giriş yap", "mode-sign-in", !_register, () => SetMode(false)),
            ("Hesap oluştur", "mode-register", _register, () => SetMode(true)));
        if (_register)
        {
            Field("Kullanıcı adı", "register-username", value: _username)
                .TextChanged += (_, _) =>
                {
                    _username = Value("register-username");
                    UpdateEnabled();
                };
            // Hint for the username rule that CanAuthenticate enforces.
            Add(Label("3–24 harf, rakam veya alt çizgi; harfle başlamalı."));
            Field("E-posta", "register-email", value: _email)
                .TextChanged += (_, _) =>
                {
                    _email = Value("register-email");
                    UpdateEnabled();
                };
        }
        else
        {
            Field("Kullanıcı adı veya e-posta", "login-identity", value: _identity)
                .TextChanged += (_, _) =>
                {
                    _identity = Value("login-identity");
                    UpdateEnabled();
                };
        }

        // Both modes share the "login-password" id, so CanAuthenticate and the action read the
        // same key either way.
        Field("Web hesabı parolası", "login-password", secret: true);
        if (_register)
        {
            Field("Parola tekrarı", "register-password-confirmation", secret: true);
            Add(Label("En az 15 karakterlik bir parola kullanın."));
        }
        else
        {
            // The verification or recovery code is optional for sign-in; an empty value is still
            // sent.
            Field("Doğrulama / kurtarma kodu (varsa)", "login-code");
        }

        // Becoming the AcceptButton lets Enter trigger sign-in or registration, subject to
        // CanAuthenticate.
        AcceptButton = Action(
            _register ? "Hesap oluştur" : "Giriş yap",
            _register ? "register" : "sign-in",
            async () =>
            {
                Status("Hesabınız doğrulanıyor…");
                // A new client uses the current language and is stored before the call, so a close
                // during the request can log it out and dispose it.
                var api = new PlatformApi(_language);
                _api = api;
                try
                {
                    if (_register)
                    {
                        await api.RegisterAsync(
                            _username,
                            _email,
                            Value("login-password"),
                            _lifetime.Token);
                    }
                    else
                    {
                        await api.SignInAsync(
                            _identity,
                            Value("login-password"),
                            Value("login-code"),
                            _lifetime.Token);
                    }

                    Status(
                        _register
                            ? "Hesabınız oluşturuldu. Oyunu başlatabilir veya hesap ayarlarınızı yapabilirsiniz."
                            : "Hesabınız hazır. Hazır olduğunuzda oyunu başlatın.");
                }
                catch
                {
                    // On any failure the half-open session is logged out and disposed, and the
                    // error is rethrown so PerformAsync shows it.
                    try
                    {
                        await api.LogoutAsync();
                    }
                    finally
                    {
                        api.Dispose();
                        _api = null;
                    }

                    throw;
                }
            },
            CanAuthenticate,
            primary: true);
    }

    private bool CanAuthenticate() => _register
        ? Regex.IsMatch(_username, @"\A[a-zA-Z][a-zA-Z0-9_]{2,23}\z") &&
          _email.Length <= 254 &&
          Regex.IsMatch(_email, @"\A[^\s@]+@[^\s@]+\.[^\s@]+\z") &&
          Value("login-password").Length >= 15 &&
          Value("login-password").Length <= 128 &&
          Value("login-password") == Value("register-password-confirmation")
        : !string.IsNullOrWhiteSpace(_identity) &&
          Value("login-password").Length > 0;

    /// <summary>
    /// Shows the account name and email, the launch or stop button, the MFA state, the password and
    /// MFA tabs, and sign-out.
    /// </summary>
    private void AccountPanel(PlatformAccount account)
    {
        var name = Label(account.Username);
        name.Name = "account-name";
        name.Font = new Font(Font.FontFamily, 18f, FontStyle.Bold);
        name.ForeColor = Color.WhiteSmoke;
        Add(name);
        Add(Label(account.Email));
        // Its rule is always true, so unlike the other buttons it stays usable while the game runs
        // and can stop it.
        Action(
            _running ? "Oyunu kapat" : "Oyunu başlat",
            _running ? "stop-game" : "launch-game",
            async () =>
            {
                // Stop only signals the process; _running is cleared later by WatchGameAsync's
                // finally.
                if (_running)
                {
                    _game.Stop();
                    return;
                }

                Status("Oyun dosyaları hazırlanıyor…");
                // The downloader lives only for the preparation and is disposed when the lambda
                // returns.
                using var downloader = new AssetDownloader();
                // Progress created on the UI thread posts its callbacks back to that thread, so
                // the label can be set directly; updates stop once closing begins.
                var progress = new Progress<string>(value =>
                {
                    if (!_closing)
                    {
                        _status.Text = T("Oyun dosyaları hazırlanıyor…") +
                            " " + value;
                    }
                });
                var version = _locales.Version(_language);
                // Preparation runs on a pool thread so downloads do not block the window.
                var bootstrap = await Task.Run(
                    () => _api!.PrepareLaunchAsync(
                        LauncherSettings.DataDirectory,
                        version,
                        downloader,
                        progress,
                        _lifetime.Token),
                    _lifetime.Token);
                // The game wait is not awaited here, so PerformAsync finishes at once and
                // re-renders with the stop button while the game runs.
                _running = true;
                _gameTask = WatchGameAsync(bootstrap);
            },
            () => true,
            primary: true);
        var mfa = Label(account.MfaEnabled ? "MFA AÇIK" : "MFA KAPALI");
        mfa.Name = "mfa-status";
        mfa.ForeColor = account.MfaEnabled ? Color.LightGreen : Gold;
        Add(mfa);
        Tabs(
            ("Parolamı değiştir", "tab-password", !_mfaTab, () => _mfaTab = false),
            ("İki aşamalı doğrulama", "tab-mfa", _mfaTab, () => _mfaTab = true));
        if (_mfaTab)
        {
            MfaPanel(account);
        }
        else
        {
            PasswordPanel(account);
        }

        Action(
            "Çıkış yap",
            "sign-out",
            async () =>
            {
                await ClearAccountAsync();
                Status("Oturumunuz kapatıldı.");
            });
    }

    /// <summary>
    /// Password change form. The code field exists only when MFA is on; otherwise Value returns an
    /// empty string for it.
    /// </summary>
    private void PasswordPanel(PlatformAccount account)
    {
        Field("Mevcut parola", "current-password", secret: true);
        Field("Yeni parola", "new-password", secret: true);
        Field("Yeni parola tekrarı", "new-password-confirmation", secret: true);
        Add(Label("En az 15 karakterlik bir parola kullanın."));
        if (account.MfaEnabled)
        {
            Field("Doğrulama veya kurtarma kodu", "password-code");
        }

        Action(
            "Parolamı değiştir",
            "change-password",
            async () =>
            {
                await _api!.ChangePasswordAsync(
                    Value("current-password"),
                    Value("new-password"),
                    Value("password-code"),
                    _lifetime.Token);
                Status("Parolanız değiştirildi. Diğer oturumlarınız kapatıldı.");
            },
            () => !_running &&
                Value("current-password").Length > 0 &&
                Value("new-password").Length is >= 15 and <= 128 &&
                Value("new-password") == Value("new-password-confirmation") &&
                (!account.MfaEnabled || Value("password-code").Length > 0));
    }

    /// <summary>
    /// Shows one of three states in priority order: unsaved recovery codes, an MFA enrollment in
    /// progress, or the setup or disable form.
    /// </summary>
    private void MfaPanel(PlatformAccount account)
    {
        if (_recoveryCodes.Length > 0)
        {
            Add(Label("Kurtarma kodlarını saklayın"));
            Add(Label("Her kod bir kez kullanılabilir. Bu kodlar tekrar gösterilmez."));
            var codes = new TextBox
            {
                Name = "recovery-codes",
                Text = string.Join(Environment.NewLine, _recoveryCodes),
                Multiline = true,
                ReadOnly = true,
                Height = 180,
                ScrollBars = ScrollBars.Vertical,
                BackColor = Background,
                ForeColor = Gold,
                Font = new Font("Consolas", 10f),
                TabStop = true,
            };
            Add(codes);
            Action("Kodları kopyala", "copy-recovery-codes", () =>
            {
                Clipboard.SetText(string.Join(Environment.NewLine, _recoveryCodes));
                return Task.CompletedTask;
            });
            Action("Kodları sakladım", "dismiss-recovery-codes", () =>
            {
                // Clearing the codes lets the next Render fall through to the other MFA states.
                _recoveryCodes = [];
                return Task.CompletedTask;
            });
            return;
        }

        if (_enrollment is not null)
        {
            Add(Label("Doğrulayıcı uygulamanızla QR kodunu tarayın."));
            // The image is copied into a new Bitmap because an image read with Image.FromStream
            // needs its stream kept open, and both are disposed at the end of this block.
            using var source = new MemoryStream(_enrollment.Qr);
            using var image = Image.FromStream(source);
            Add(new PictureBox
            {
                Name = "mfa-qr",
                AccessibleName = T("MFA kurulum QR kodu"),
                Image = new Bitmap(image),
                SizeMode = PictureBoxSizeMode.Zoom,
                Height = 150,
                BackColor = Color.White,
            });
            var secret = new TextBox
            {
                Name = "mfa-secret",
                Text = _enrollment.Secret,
                ReadOnly = true,
                BackColor = Background,
                ForeColor = Gold,
            };
            Add(Label("Kurulum anahtarı"));
            Add(secret);
            Field("Uygulamadaki 6 haneli kod", "mfa-enable-code");
            // Enabling needs exactly six digits; success stores the returned recovery codes and
            // ends the enrollment, so the codes screen is shown next.
            Action("MFA aç", "enable-mfa", async () =>
            {
                var codes = await _api!.EnableMfaAsync(
                    Value("mfa-enable-code"),
                    _lifetime.Token);
                _recoveryCodes = codes;
                _enrollment = null;
                Status("MFA açıldı. Kurtarma kodlarınızı güvenli bir yerde saklayın.");
            }, () => !_running && Regex.IsMatch(Value("mfa-enable-code"), @"\A[0-9]{6}\z"));
            Action("İptal", "cancel-mfa", () =>
            {
                _enrollment = null;
                return Task.CompletedTask;
            });
            return;
        }

        // Without an enrollment, the form disables MFA when it is on, which needs the password and
        // a code, or starts setup when it is off, which needs only the password.
        Add(Label(account.MfaEnabled
            ? "Hesabınız iki aşamalı doğrulama ile korunuyor."
            : "Doğrulayıcı uygulama ile hesabınıza ek koruma ekleyin."));
        Field("Mevcut parola", "mfa-password", secret: true);
        if (account.MfaEnabled)
        {
            Field("Doğrulama veya kurtarma kodu", "mfa-disable-code");
        }

        Action(
            account.MfaEnabled ? "MFA kapat" : "MFA kurulumu",
            account.MfaEnabled ? "disable-mfa" : "setup-mfa",
            async () =>
            {
                // Uses the account captured at render time to choose between disable and setup.
                if (account.MfaEnabled)
                {
                    await _api!.DisableMfaAsync(
                        Value("mfa-password"),
                        Value("mfa-disable-code"),
                        _lifetime.Token);
                    Status("MFA kapatıldı.");
                }
                else
                {
                    // Setup only stores the enrollment; the QR screen appears when PerformAsync
                    // re-renders.
                    _enrollment = await _api!.SetupMfaAsync(
                        Value("mfa-password"),
                        _lifetime.Token);
                }
            },
            () => !_running &&
                Value("mfa-password").Length > 0 &&
                (!account.MfaEnabled || Value("mfa-disable-code").Length > 0));
    }

    /// <summary>
    /// Every failure becomes a status message: these four types with their own text, any other
    /// with the fallback text. The returned task never faults on the operation's error.
    /// </summary>
    private async Task PerformAsync(Func<Task> operation)
    {
        // Busy is set and applied before the first await, so the panel is disabled during the
        // whole operation.
        _busy = true;
        UpdateEnabled();
        try
        {
            await operation();
        }
        catch (Exception error)
        {
            Status(ErrorMessage(error), failed: true);
        }
        finally
        {
            // While closing, Render is skipped and _busy stays set, because the form is being torn
            // down.
            if (!_closing)
            {
                _busy = false;
                Render();
            }
        }
    }

    /// <summary>
    /// Maps an exception to a status key. A platform error's own message is used, and it goes
    /// through T in Status like any other key.
    /// </summary>
    private static string ErrorMessage(Exception error)
    {
        return error switch
        {
            PlatformException platform => platform.Message,
            OperationCanceledException => "İşlem zaman aşımına uğradı. Yeniden giriş yapabilirsin.",
            JsonException => "Sunucudan geçerli bir yanıt alınamadı.",
            HttpRequestException => "Oyun sunucusuna bağlanılamadı. Yeniden giriş yapabilirsin.",
            _ => "Masaüstü istemcisi başlatılamadı.",
        };
    }

    /// <summary>
    /// Runs the game until it exits, then refreshes the account, and always wipes the bootstrap
    /// bytes and clears the running and busy flags.
    /// </summary>
    private async Task WatchGameAsync(byte[] bootstrap)
    {
        // Captured up front because ClearAccountAsync can set _api to null while this method is
        // still running.
        var api = _api!;
        try
        {
            var executable = Environment.GetEnvironmentVariable(
                "BRIVILIX_CLIENT") ?? Path.Combine(
                AppContext.BaseDirectory,
                "Client",
                "cuo.exe");
            // Game data goes into a folder per account Id under the data directory; the
            // BRIVILIX_CLIENT environment variable, when set, replaces the bundled client path.
            await _game.RunAsync(
                executable,
                Path.Combine(
                    LauncherSettings.DataDirectory,
                    api.Account!.Id.ToString()),
                bootstrap,
                () => Status("Oyun açılıyor. Karakterinizi oyun penceresinde seçin."),
                _lifetime.Token);

            if (!_closing)
            {
                // The account refresh after the game exits locks the panel like any other
                // operation.
                _busy = true;
                UpdateEnabled();
                try
                {
                    await api.RefreshAccountAsync(_lifetime.Token);
                    Status("Oyun kapandı. Yeniden başlatabilirsiniz.");
                }
                catch (PlatformException error) when (error.Status == System.Net.HttpStatusCode.Unauthorized)
                {
                    await ClearAccountAsync();
                    Status("Oyun oturumu sona erdi. Web hesabınla yeniden giriş yapabilirsin.");
                }
            }
        }
        catch (OperationCanceledException) when (_closing)
        {
        }
        catch (Exception error)
        {
            if (!_closing)
            {
                Status(ErrorMessage(error), failed: true);
            }
        }
        finally
        {
            // The bootstrap bytes are zeroed on every path, including failures and closing.
            Array.Clear(bootstrap, 0, bootstrap.Length);
            _running = false;
            _busy = false;
            if (!_closing)
            {
                Render();
            }
        }
    }

    /// <summary>
    /// Forgets the session and all account state before awaiting logout, so the user is signed out
    /// locally even if logout throws; that exception still reaches the caller after the client is
    /// disposed.
    /// </summary>
    private async Task ClearAccountAsync()
    {
        var api = _api;
        _api = null;
        _previewAccount = null;
        _enrollment = null;
        // Recovery codes are zeroed in place before the array is replaced.
        Array.Clear(_recoveryCodes, 0, _recoveryCodes.Length);
        _recoveryCodes = [];
        _mfaTab = false;
        _register = false;
        // Clears whatever fields the current render holds, including password boxes.
        foreach (var field in _fields.Values)
        {
            field.Clear();
        }

        if (api is not null)
        {
            try
            {
                await api.LogoutAsync();
            }
            finally
            {
                api.Dispose();
            }
        }
    }

    /// <summary>
    /// The first close is cancelled so cleanup can run. The final Close re-enters this handler with
    /// _closing set and returns without cancelling, which lets the window close.
    /// </summary>
    private async void OnClosing(object? sender, FormClosingEventArgs args)
    {
        if (_closing)
        {
            return;
        }

        args.Cancel = true;
        _closing = true;
        // Disabling the form blocks input while cancellation, the game wait and logout run.
        Enabled = false;
        _lifetime.Cancel();
        // Stopping the game lets the pending game wait finish so it can be awaited below.
        _game.Stop();
        try
        {
            if (_operation is not null)
            {
                // Only the most recent operation is tracked; its own finally skips Render because
                // _closing is already set. Its failure does not stop the game wait and logout.
                try
                {
                    await _operation;
                }
                catch
                {
                }
            }

            if (_gameTask is not null)
            {
                await _gameTask;
            }

            await ClearAccountAsync();
        }
        catch
        {
            // A failed logout leaves nothing to report once the window is going away.
        }
        finally
        {
            // Mono ignores Close() on a disabled form, so input is allowed again just before it.
            Enabled = true;
            Close();
        }
    }

    /// <summary>
    /// Probe-only test hook that fakes a screen, renders it, checks its controls and writes a PNG
    /// screenshot to path.
    /// </summary>
    internal object RenderPreview(string screen, string path)
    {
        if (!_probe)
        {
            throw new InvalidOperationException("Preview requires probe mode.");
        }

        _register = screen == "register";
        // Any screen other than login or register gets a fake account; MFA counts as on for
        // account-mfa, mfa-enabled and mfa-recovery.
        if (screen != "login" && screen != "register")
        {
            _previewAccount = new PlatformAccount(
                Guid.Parse("11111111-2222-3333-4444-555555555555"),
                "traveller",
                "traveller@game.example",
                "web_preview",
                MfaEnabled: screen == "account-mfa" ||
                    screen == "mfa-enabled" ||
                    screen == "mfa-recovery");
            // Screens starting with "mfa-" open the MFA tab; "account-mfa" keeps the password tab
            // with MFA on, so its password-code field appears.
            _mfaTab = screen.StartsWith("mfa-", StringComparison.Ordinal);
        }

        if (screen == "mfa-enroll")
        {
            // Draws a seeded random grid of 4 px cells, rows and columns 2–26, covering 8–107 px
            // of the 116 px image. The fixed seed 17 gives the same picture on every run.
            using var bitmap = new Bitmap(116, 116);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
                var random = new Random(17);
                for (var row = 2; row < 27; row++)
                {
                    for (var column = 2; column < 27; column++)
                    {
                        if (random.Next(2) == 1)
                        {
                            graphics.FillRectangle(
                                Brushes.Black,
                                column * 4,
                                row * 4,
                                4,
                                4);
                        }
                    }
                }
            }

            using var memory = new MemoryStream();
            bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
            _enrollment = new MfaEnrollment(
                "JBSWY3DPEHPK3PXP",
                memory.ToArray());
        }

        if (screen == "mfa-recovery")
        {
            // Ten fake codes fill the recovery screen.
            _recoveryCodes = Enumerable.Range(0, 10)
                .Select(i => $"preview-code-{i}")
                .ToArray();
        }

        Render();
        Show();
        // Pumps pending messages so the shown window is laid out and painted before the checks and
        // the screenshot.
        Application.DoEvents();
        // Every screen must have three language buttons and one Discord link, no control named
        // "uo-directory", no running game and no real session.
        if (Controls.Find("display-language", true).Single().Controls.Count != 3 ||
            Controls.Find("social-discord", true).Length != 1 ||
            Controls.Find("uo-directory", true).Length != 0 ||
            _running ||
            _api is not null)
        {
            throw new InvalidOperationException("Invalid launcher preview state.");
        }

        // An unknown screen throws here, after Render and Show have already run.
        string[] expected = screen switch
        {
            "login" => ["login-identity", "login-password", "sign-in"],
            "register" => [
                "register-username",
                "register-email",
                "register-password-confirmation",
                "register",
            ],
            "account" => ["launch-game", "current-password", "change-password"],
            "account-mfa" => ["launch-game", "password-code"],
            "mfa-setup" => ["mfa-password", "setup-mfa"],
            "mfa-enroll" => [
                "mfa-qr",
                "mfa-secret",
                "mfa-enable-code",
                "enable-mfa",
            ],
            "mfa-enabled" => ["mfa-disable-code", "disable-mfa"],
            "mfa-recovery" => ["recovery-codes", "dismiss-recovery-codes"],
            _ => throw new ArgumentException("Unknown preview screen."),
        };
        foreach (var name in expected)
        {
            // Each expected control must occur exactly once anywhere in the form.
            if (Controls.Find(name, true).Length != 1)
            {
                throw new InvalidOperationException($"Missing control: {name}");
            }
        }

        using var image = new Bitmap(Width, Height);
        DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
        image.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        Hide();
        // Returns a summary of the preview state; folderSelection is always false.
        return new
        {
            language = _language,
            screen,
            gameStarted = _running,
            folderSelection = false,
            controls = expected,
        };
    }

    /// <summary>
    /// Besides the base disposal, it cancels and releases the lifetime token, the game process, the
    /// session and any images still shown.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _lifetime.Cancel();
            _lifetime.Dispose();
            _game.Dispose();
            _api?.Dispose();
            foreach (var image in Descendants(this).OfType<PictureBox>())
            {
                image.Image?.Dispose();
            }
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Yields every control below parent depth-first, each parent before its children.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            yield return child;
            foreach (var descendant in Descendants(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// Switching between sign-in and registration also resets the status to the default hint.
    /// </summary>
    private void SetMode(bool register)
    {
        _register = register;
        Status("Giriş yaptıktan sonra oyunu başlatabilir veya hesabınızı yönetebilirsiniz.");
    }

    /// <summary>
    /// A field that is not on the current screen reads as an empty string, so rules and actions can
    /// refer to fields of the other mode without failing.
    /// </summary>
    private string Value(string name) => _fields.TryGetValue(name, out var field)
        ? field.Text
        : "";
}

/*
 * Draws a borderless launcher window over stretched background art, laid out in 1536x1024 art
 * coordinates that helper methods scale to the window. Mouse events map to Zone rectangles for the
 * hover highlight, closing, launching or opening links, and a press in the top band drags the
 * window. Once the window loads, a background thread fetches a JSON feed and posts the server
 * status and news back to the UI thread. There, Render or Offline updates the fields OnPaint reads
 * and rebuilds the news panel. DetectClient picks a client from the files next to the launcher at
 * construction. Play rewrites that client's config files before starting it, then closes the
 * launcher unless the client exits within five seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal class MainForm : Form
{
    // ------------------------------------------------------------ win32
    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    /// <summary>
    /// ReleaseCapture and SendMessage are used only by OnDragStart, to hand a top-bar press to
    /// Windows as a window move.
    /// </summary>
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, int wp, int lp);

    // -------------------------------------------------------------- ui
    static readonly Color Gold = Color.FromArgb(214, 176, 102);
    static readonly Color GoldDim = Color.FromArgb(178, 150, 98);
    static readonly Color Parch = Color.FromArgb(226, 214, 186);
    static readonly Color ParchDim = Color.FromArgb(168, 154, 128);
    static readonly Color GreenOk = Color.FromArgb(126, 196, 92);
    static readonly Color RedBad = Color.FromArgb(206, 88, 76);
    static readonly Color NewsInk = Color.FromArgb(220, 208, 182);
    static readonly Color NewsDate = Color.FromArgb(198, 166, 104);

    /// <summary>
    /// Holds the embedded font for the process lifetime; medieval stays null when the font could
    /// not be loaded, and Med then falls back to a system font.
    /// </summary>
    static PrivateFontCollection fonts = new PrivateFontCollection();
    static FontFamily medieval;
    // Art coordinates are in 1536x1024. The window shows it at 75%.
    const float REF_W = 1536f, REF_H = 1024f, SCALE = 0.75f;

    /// <summary>
    /// Hit-tested in list order by HitZone; hotZone is the zone under the mouse, or null, and
    /// OnPaint highlights it.
    /// </summary>
    List<Zone> zones = new List<Zone>();
    Zone hotZone;

    string clientKind = ""; // "orion" | "cuo" | ""
    /// <summary>
    /// checking stays true until the feed result arrives through Render or Offline; until then
    /// OnPaint shows CHECKING and dashes instead of the counts.
    /// </summary>
    bool checking = true, srvUp;
    int srvOnline, srvChars;
    /// <summary>
    /// Right-hand footer text, replaced by Render, Offline and Play.
    /// </summary>
    string footerRight = "checking for updates...";
    Panel newsView;
    /// <summary>
    /// The started client process, checked by Play's timer and by ShowCrash.
    /// </summary>
    Process child;

    const string ApiUrl = "https://zenbetra.net/?q=launcher";

    public MainForm()
    {
        LoadEmbeddedFont();

        Text = "World of Sosaria";
        // 1152x768 is the 1536x1024 art at SCALE 0.75, so the stretched background keeps its
        // proportions.
        ClientSize = new Size(1152, 768);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.None;
        DoubleBuffered = true;
        BackColor = Color.FromArgb(10, 9, 8);

        try
        {
            // A missing or unreadable icon resource leaves the default icon; errors are swallowed.
            Stream iconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("zenbetra.ico");
            if (iconStream != null) Icon = new Icon(iconStream);
        }
        catch { }

        Image bg = Res("bg_v5.png");
        // Without the image the plain BackColor shows, and the zones still work.
        if (bg != null) { BackgroundImage = bg; BackgroundImageLayout = ImageLayout.Stretch; }

        // click zones, in the art's coordinates
        zones.Add(new Zone(1483, 24, 42, 42, null, "close"));
        // Zone coordinates are unscaled art pixels that HitZone and OnPaint convert with R, so the
        // close zone at (1483, 24) lands at window pixel (1112, 18). The three left-hand zones at
        // y 651, 712 and 773 are the rows NavButton paints.
        zones.Add(new Zone(1195, 793, 306, 98, null, "play"));
        zones.Add(new Zone(57, 527, 265, 52, "https://zenbetra.net/?q=changelog", "link"));
        zones.Add(new Zone(57, 589, 265, 52, "https://zenbetra.net/?q=options", "link"));
        zones.Add(new Zone(57, 651, 265, 50, "https://zenbetra.net/?q=library", "link"));
        zones.Add(new Zone(57, 712, 265, 50, "https://discord.gg/example", "link"));
        zones.Add(new Zone(57, 773, 265, 50, "https://zenbetra.net/?q=donate", "link"));
        zones.Add(new Zone(1222, 536, 270, 44, "https://zenbetra.net/?q=map", "link"));
        zones.Add(new Zone(1222, 590, 270, 44, "https://zenbetra.net/?q=rank", "link"));
        zones.Add(new Zone(1222, 644, 270, 44, "https://zenbetra.net/?q=forum", "link"));
        zones.Add(new Zone(1222, 698, 270, 44, "https://zenbetra.net/?q=pass", "link"));

        // news: a child panel over the art's framed news area
        newsView = new Panel();
        // P and S scale the art rectangle: (432, 318) becomes (324, 238), because 238.5 rounds to
        // the even number, and 650x548 becomes 488x411.
        newsView.Location = P(432, 318);
        newsView.Size = S(650, 548);
        newsView.BackColor = Color.Transparent;
        // AutoScroll gives the panel a scrollbar once Render stacks more entries than fit.
        newsView.AutoScroll = true;
        Controls.Add(newsView);

        Label loading = new Label();
        loading.Text = "loading news...";
        loading.Font = new Font("Palatino Linotype", 11f);
        loading.ForeColor = ParchDim;
        loading.BackColor = Color.Transparent;
        loading.AutoSize = true;
        loading.Location = new Point(4, 4);
        // Placeholder until Render or Offline clears the panel.
        newsView.Controls.Add(loading);

        MouseClick += OnClickZone;
        MouseMove += OnMoveZone;
        MouseDown += OnDragStart;

        // Runs before the feed thread starts, so Render can read clientKind for its footer text.
        DetectClient();
        // Background so the thread never keeps the process alive after the window closes. LoadFeed
        // must not touch controls directly. It starts once the window handle exists, so its
        // results can be posted back.
        Load += delegate { new Thread(LoadFeed) { IsBackground = true }.Start(); };
    }

    // ---------------------------------------------------------- scaling
    // All art-space coordinates go through these helpers, so the whole
    // window scales coherently without touching any layout math.
    static int Sx(float v) { return (int)Math.Round(v * SCALE); }
    /// <summary>
    /// P, S and R all go through Sx, which uses Math.Round's default to-even rounding: Sx(70) is
    /// 52.5 and becomes 52, while Sx(66) is 49.5 and becomes 50.
    /// </summary>
    static Point P(float x, float y) { return new Point(Sx(x), Sx(y)); }
    static Size S(float w, float h) { return new Size(Sx(w), Sx(h)); }
    /// <summary>
    /// Each value of the rectangle is scaled and rounded on its own, so width and height are not
    /// derived from the rounded corners.
    /// </summary>
    static Rectangle R(RectangleF r) { return new Rectangle(Sx(r.X), Sx(r.Y), Sx(r.Width), Sx(r.Height)); }

    /// <summary>
    /// Shared by all forms; each name is loaded once, and a missing or failed resource is cached as
    /// null so it is not looked up again. Every paint reuses the cached images.
    /// </summary>
    static Dictionary<string, Image> resCache = new Dictionary<string, Image>();
    static Image Res(string name)
    {
        if (resCache.ContainsKey(name)) return resCache[name];
        Image img = null;
        try
        {
            Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
            if (s != null) img = Image.FromStream(s);
        }
        catch { }
        resCache[name] = img;
        return img;
    }

    static void LoadEmbeddedFont()
    {
        try
        {
            // If the resource is missing, medieval keeps its default null.
            Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("medieval.ttf");
            if (s == null) return;
            // The whole font is copied into unmanaged memory because AddMemoryFont takes a pointer
            // and a length, not a stream.
            byte[] data = new byte[s.Length];
            s.Read(data, 0, data.Length);
            IntPtr p = Marshal.AllocCoTaskMem(data.Length);
            Marshal.Copy(data, 0, p, data.Length);
            fonts.AddMemoryFont(p, data.Length);
            // Only the first family of the collection is used.
            medieval = fonts.Families[0];
        }
        catch { medieval = null; }
    }

    static Font Med(float size)
    {
        // If the font is missing or the Font constructor throws, the named system font is used at
        // 85% of the size, so Med(21f) gives 17.85 points.
        if (medieval != null)
        {
            try { return new Font(medieval, size); } catch { }
        }
        return new Font("Palatino Linotype", size * 0.85f);
    }

    // drag the undecorated window around by its top bar
    void OnDragStart(object sender, MouseEventArgs e)
    {
        // Only left presses within the top 52 pixels (Sx(70)) count, and not over a zone, so the
        // close button there still gets its click.
        if (e.Button == MouseButtons.Left && e.Y < Sx(70) && HitZone(e.Location) == null)
        {
            // Capture is released before the message so Windows can take over the drag from the
            // form.
            ReleaseCapture();
            SendMessage(Handle, 0xA1, 2, 0);
        }
    }

    // ------------------------------------------------------- painting
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        // Anti-aliased text and shapes for all the drawing below.
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        if (hotZone != null)
        {
            // A translucent warm fill, alpha 28 of 255, over the hovered zone's scaled rectangle.
            using (SolidBrush hl = new SolidBrush(Color.FromArgb(28, 255, 235, 170)))
                g.FillRectangle(hl, R(hotZone.Rect));
        }

        // --- server status (no checkbox, just the word) ---
        using Font stat = Med(21f);
        // Status word: grey while checking, then green or red from the feed. Subtracting half its
        // measured width centres it on x = 135 (Sx(180)).
        string s = checking ? "CHECKING" : (srvUp ? "ONLINE" : "OFFLINE");
        Color sc = checking ? ParchDim : (srvUp ? GreenOk : RedBad);
        SizeF ss = g.MeasureString(s, stat);
        float sx = Sx(180) - ss.Width / 2f;
        Shadow(g, s, stat, sc, sx, Sx(300));
        if (!checking)
        {
            Image dot = Res(srvUp ? "dot_on.png" : "dot_off.png");
            // The dot sits 7 pixels right of the measured text and is drawn only once a result is
            // known.
            if (dot != null) g.DrawImage(dot, new Rectangle((int)(sx + ss.Width) + 7, Sx(308), Sx(16), Sx(16)));
        }

        using Font row = new Font("Palatino Linotype", 10.5f);
        using Font rowb = new Font("Palatino Linotype", 11f, FontStyle.Bold);
        // Row y values are art pixels that StatRow scales; the two counts show a dash until the
        // feed arrives.
        StatRow(g, row, rowb, "PLAYERS ONLINE", checking ? "-" : srvOnline.ToString(), 356);
        StatRow(g, row, rowb, "ACCOUNTS", checking ? "-" : srvChars.ToString(), 396);
        StatRow(g, row, rowb, "ADDRESS", "zenbetra.net", 436);
        StatRow(g, row, rowb, "PORT", "5005", 476);

        // --- nav buttons: icon + medieval label ---
        NavButton(g, "ic_book.png", "LIBRARY", 651);
        // These y values match the tops of the third to fifth left-hand link zones, so icon and
        // label sit inside their clickable areas.
        NavButton(g, "discord.png", "DISCORD", 712);
        NavButton(g, "donate.png", "DONATE", 773);

        // --- footer ---
        using Font foot = new Font("Palatino Linotype", 11.5f);
        // The left text reflects the client found at startup. The right text is aligned to end at
        // Sx(1400) = 1050 and is green only while the server is up.
        string left = clientKind == "orion" ? "Client: Orion" : (clientKind == "cuo" ? "Client: ClassicUO" : "Client not found");
        Shadow(g, left, foot, ParchDim, Sx(100), Sx(936));
        SizeF fr = g.MeasureString(footerRight, foot);
        Shadow(g, footerRight, foot, srvUp ? GreenOk : ParchDim, Sx(1400) - fr.Width, Sx(936));
    }

    void NavButton(Graphics g, string iconRes, string label, float y)
    {
        // A missing icon image is skipped; the label is still drawn.
        Image ic = Res(iconRes);
        if (ic != null)
        {
            // Smooth scaling for the 32x32 art-pixel icon, which is drawn at 24x24.
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(ic, new Rectangle(Sx(78), Sx(y + 7), Sx(32), Sx(32)));
        }

        // large first letter, smaller rest
        using Font big = Med(17f);
        using Font small = Med(13f);
        // Letters are drawn one at a time so the first can use the larger font; cx advances along
        // the row.
        float cx = Sx(127);
        float baseY = Sx(y + 10);
        // GenericTypographic measures without the padding that plain MeasureString adds, so the
        // letters sit close together.
        StringFormat sf = StringFormat.GenericTypographic;
        for (int i = 0; i < label.Length; i++)
        {
            string ch = label.Substring(i, 1);
            Font f = (i == 0) ? big : small;
            // The smaller letters are drawn lower by Sx(3.5f), which is 2.625 rounded to 3 pixels.
            float dy = (i == 0) ? baseY : baseY + Sx(3.5f);
            Shadow(g, ch, f, Gold, cx, dy);
            // The advance is the typographic width plus Sx(1.6f), which is 1.2 rounded to 1 pixel
            // of extra spacing.
            cx += g.MeasureString(ch, f, PointF.Empty, sf).Width + Sx(1.6f);
        }
    }

    void StatRow(Graphics g, Font fLabel, Font fValue, string label, string value, float y)
    {
        // The label is left-aligned at Sx(66) = 50. The value is right-aligned to end at Sx(292) =
        // 219 and drawn one pixel higher.
        Shadow(g, label, fLabel, ParchDim, Sx(66), Sx(y));
        SizeF vs = g.MeasureString(value, fValue);
        Shadow(g, value, fValue, Gold, Sx(292) - vs.Width, Sx(y) - 1);
    }

    static void Shadow(Graphics g, string s, Font f, Color c, float x, float y)
    {
        // The shadow comes first, in black at alpha 170 and offset one pixel down and right, then
        // the text in its colour on top.
        using (SolidBrush sh = new SolidBrush(Color.FromArgb(170, 0, 0, 0)))
            g.DrawString(s, f, sh, x + 1, y + 1);
        using (SolidBrush b = new SolidBrush(c))
            g.DrawString(s, f, b, x, y);
    }

    // -------------------------------------------------- click handling
    Zone HitZone(Point p)
    {
        // Zones are scaled on every test, and the first containing zone in list order wins.
        foreach (Zone z in zones)
            if (R(z.Rect).Contains(p)) return z;
        return null;
    }

    void OnMoveZone(object sender, MouseEventArgs e)
    {
        Zone z = HitZone(e.Location);
        // Repaints and changes the cursor only when the hovered zone changes, not on every move.
        if (!ReferenceEquals(z, hotZone))
        {
            hotZone = z;
            Cursor = z == null ? Cursors.Default : Cursors.Hand;
            Invalidate();
        }
    }

    void OnClickZone(object sender, MouseEventArgs e)
    {
        Zone z = HitZone(e.Location);
        if (z == null) return;
        // Named actions are checked before the URL; the close and play zones have no URL.
        if (z.Action == "close") { Close(); return; }
        if (z.Action == "play") { Play(); return; }
        // Links open through the shell's default handler, and failures are ignored.
        try { if (z.Url != null) Process.Start(z.Url); } catch { }
    }

    // ------------------------------------------------------- feed
    void LoadFeed()
    {
        // Runs on the background thread started from Load, so it touches no controls. Each outcome
        // hands one of Offline or Render to Post.
        string json = null;
        try
        {
            // Sets TLS 1.2 for the whole process, before the request is created.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(ApiUrl);
            req.UserAgent = "ZENBETRA-Launcher/4.0";
            // Waits up to 15 seconds for the response.
            req.Timeout = 15000;
            using (WebResponse resp = req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                json = sr.ReadToEnd();
        }
        catch
        {
            // Any network error ends here, and the window shows the offline state.
            Post(delegate { Offline(); });
            return;
        }

        try
        {
            JavaScriptSerializer js = new JavaScriptSerializer();
            // Raises the serializer's length limit to 8 * 1024 * 1024 = 8,388,608 characters.
            js.MaxJsonLength = 8 * 1024 * 1024;
            // The expected shape is an object with server {up, online, chars} and news, an array
            // of {date, text}. A missing key or another type makes a lookup or cast throw, and the
            // offline state is shown instead.
            Dictionary<string, object> o = (Dictionary<string, object>)js.DeserializeObject(json);

            Dictionary<string, object> sv = (Dictionary<string, object>)o["server"];
            bool up = Convert.ToBoolean(sv["up"]);
            int online = Convert.ToInt32(sv["online"]);
            int chars = Convert.ToInt32(sv["chars"]);

            List<string[]> news = new List<string[]>();
            object[] arr = (object[])o["news"];
            foreach (object it in arr)
            {
                Dictionary<string, object> entry = (Dictionary<string, object>)it;
                // Each entry becomes a two-element array, date then text, the order Render reads.
                news.Add(new string[] { Convert.ToString(entry["date"]), Convert.ToString(entry["text"]) });
            }

            // The delegate captures the parsed values, so Render gets them on the UI thread.
            Post(delegate { Render(up, online, chars, news); });
        }
        catch
        {
            Post(delegate { Offline(); });
        }
    }

    // A window closed while the feed loads can no longer take its result, which is then dropped.
    void Post(MethodInvoker update)
    {
        try { BeginInvoke(update); } catch (InvalidOperationException) { }
    }

    void Offline()
    {
        // Ends the checking state with the server marked down, so OnPaint draws OFFLINE in red.
        // The news placeholder is replaced with an error label.
        checking = false;
        srvUp = false;
        footerRight = "zenbetra.net unreachable";
        newsView.Controls.Clear();
        Label fail = new Label();
        fail.Text = "Could not load the news feed.\r\nCheck your internet connection.";
        fail.Font = new Font("Palatino Linotype", 12f);
        fail.ForeColor = NewsInk;
        fail.BackColor = Color.Transparent;
        fail.AutoSize = true;
        fail.Location = new Point(4, 4);
        newsView.Controls.Add(fail);
        Invalidate();
    }

    void Render(bool up, int online, int chars, List<string[]> news)
    {
        // Runs on the UI thread through Post: it stores the status for OnPaint, then rebuilds the
        // news panel from scratch.
        checking = false;
        srvUp = up;
        srvOnline = online;
        srvChars = chars;
        // Uses clientKind, already set by the constructor, to pick the footer text.
        footerRight = clientKind == "" ? "client not found" : "ready to play";
        Invalidate();

        // news entries: date, wrapped text, thin divider
        newsView.Controls.Clear();
        // Entries stack downward: y grows by the date height plus 3, then the wrapped body height
        // plus 10, then 14 after the one-pixel divider. With a 20-pixel date and a 60-pixel body,
        // the first divider sits at y = 95 and the next date at 109.
        int y = 2;
        // Text and dividers are 24 pixels narrower than the panel; for the 488-pixel panel that is
        // 464.
        int width = newsView.Width - 24;
        foreach (string[] item in news)
        {
            Label date = new Label();
            date.Text = item[0];
            date.Font = new Font("Palatino Linotype", 12f, FontStyle.Bold);
            date.ForeColor = NewsDate;
            date.BackColor = Color.Transparent;
            date.AutoSize = true;
            date.Location = new Point(4, y);
            newsView.Controls.Add(date);
            y += date.PreferredHeight + 3;

            Label body = new Label();
            body.Text = item[1];
            body.Font = new Font("Palatino Linotype", 12f);
            body.ForeColor = NewsInk;
            body.BackColor = Color.Transparent;
            // A maximum height of 0 means no height limit, so AutoSize wraps the body at width and
            // grows it downward.
            body.MaximumSize = new Size(width, 0);
            body.AutoSize = true;
            body.Location = new Point(4, y);
            newsView.Controls.Add(body);
            y += body.PreferredHeight + 10;

            Panel line = new Panel();
            line.BackColor = Color.FromArgb(70, 150, 126, 78);
            line.Location = new Point(4, y);
            line.Size = new Size(width, 1);
            newsView.Controls.Add(line);
            y += 14;
        }
    }

    // ------------------------------------------------------ client
    static string BaseDir()
    {
        // Removes the trailing backslash so the folder paths FixOrion writes have no trailing
        // slash.
        return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
    }

    void DetectClient()
    {
        string here = BaseDir();
        // The "orion" files are checked first, so that kind wins when both are present. The result
        // is kept for the window's lifetime.
        if (File.Exists(Path.Combine(here, @"Orion Launcher\OrionLauncher64.exe")))
            clientKind = "orion";
        else if (File.Exists(Path.Combine(here, @"ClassicUO\ClassicUO.exe")))
            clientKind = "cuo";
        else
            clientKind = "";
    }

    void Play()
    {
        // Relies on the client found at startup; files added later are not seen until the launcher
        // restarts.
        if (clientKind == "")
        {
            MessageBox.Show(
                "No game client found next to the launcher.\r\n\r\n" +
                "Keep ZENBETRA Launcher.exe inside the unpacked client folder.",
                "World of Sosaria", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        try
        {
            string here = BaseDir();
            string exe;

            if (clientKind == "orion")
            {
                // The config files are rewritten before every start so they point at this folder.
                FixOrion(here);
                exe = Path.Combine(here, @"Orion Launcher\OrionLauncher64.exe");
            }
            else
            {
                FixClassicUO(here);
                exe = Path.Combine(here, @"ClassicUO\ClassicUO.exe");
            }

            ProcessStartInfo info = new ProcessStartInfo(exe);
            // The working directory is the client's own folder, not the launcher's.
            info.WorkingDirectory = Path.GetDirectoryName(exe);
            info.UseShellExecute = true;
            // With shell execute the returned process can be null, and the timer below then treats
            // the client as still running.
            child = Process.Start(info);

            // show a state the user can actually see instead of vanishing
            footerRight = "starting the client...";
            Invalidate();

            // A one-shot WinForms timer on the UI thread. After 5 seconds, a client that has
            // already exited counts as a crash and the launcher stays open to report it; otherwise
            // the launcher closes.
            var t = new System.Windows.Forms.Timer();
            t.Interval = 5000;
            t.Tick += (s2, e2) =>
            {
                t.Stop();
                bool gone = false;
                // If HasExited throws, the client is treated as still running and the launcher
                // closes.
                try { gone = child != null && child.HasExited; } catch { }
                if (gone)
                {
                    footerRight = "the client closed";
                    Invalidate();
                    ShowCrash();
                    return;
                }
                Close();
            };
            t.Start();
        }
        catch (Exception ex)
        {
            // Also reached when rewriting the config files fails, since that happens inside the
            // same try.
            MessageBox.Show("Could not start the client:\r\n\r\n" + ex.Message,
                "World of Sosaria", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    void ShowCrash()
    {
        string code = "";
        // ExitCode can throw, and the message is then shown without a code.
        try { code = " (exit code " + child.ExitCode + ")"; } catch { }

        string msg = "The client closed right after starting" + code + ".";
        if (clientKind == "cuo")
        {
            msg += "\r\n\r\nClassicUO needs .NET Framework 4.7.2 or newer.";

            // Only the "cuo" client adds the log tail; an empty result adds nothing.
            string tail = LastLogTail(Path.Combine(BaseDir(), @"ClassicUO\Logs"));
            if (tail != "") msg += "\r\n\r\nLast log lines:\r\n" + tail;
        }

        MessageBox.Show(msg, "World of Sosaria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    static string LastLogTail(string dir)
    {
        try
        {
            // Every failure, including a missing folder or no log files, returns an empty string.
            if (!Directory.Exists(dir)) return "";
            string[] files = Directory.GetFiles(dir, "*.txt");
            if (files.Length == 0) return "";
            // Sorts newest first: b is compared with a, so the latest write time comes to index 0.
            Array.Sort(files, delegate(string a, string b)
            {
                return File.GetLastWriteTime(b).CompareTo(File.GetLastWriteTime(a));
            });
            string[] lines = File.ReadAllLines(files[0]);
            int n = Math.Min(8, lines.Length);
            StringBuilder sb = new StringBuilder();
            for (int i = lines.Length - n; i < lines.Length; i++) sb.AppendLine(lines[i]);
            return sb.ToString();
        }
        catch { return ""; }
    }

    // Orion stores its game path and asset indexes in two xml files;
    // the launcher points its Orion path at this client's folder and its
    // game path at the Game folder there, so any client folder works.
    static void FixOrion(string here)
    {
        // The xml paths are written with forward slashes, escaped for the attribute values.
        string dir = System.Security.SecurityElement.Escape(here.Replace('\\', '/'));
        // For a folder C:\Games\X, dir is C:/Games/X and game is C:/Games/X/Game. Escape turns
        // characters such as & and quotes into XML entities.
        string game = System.Security.SecurityElement.Escape(Path.Combine(here, "Game").Replace('\\', '/'));
        // UTF-8 without a byte-order mark, for both rewritten files.
        UTF8Encoding utf8 = new UTF8Encoding(false);

        string profiles = Path.Combine(here, @"Orion Launcher\Config\Profiles.xml");
        // A missing file is left untouched, here and for the config file below.
        if (File.Exists(profiles))
        {
            string pxml = File.ReadAllText(profiles);
            // Replaces every occurrence, so all profiles get the same path. "$" is doubled so the
            // replacement takes the path literally.
            pxml = Regex.Replace(pxml, "uo_path=\"[^\"]*\"", "uo_path=\"" + game.Replace("$", "$$") + "\"");
            pxml = Regex.Replace(pxml, "orion_path=\"[^\"]*\"", "orion_path=\"" + dir.Replace("$", "$$") + "\"");
            File.WriteAllText(profiles, pxml, utf8);
        }

        string cfg = Path.Combine(here, @"Orion Launcher\Config\Config.xml");
        if (File.Exists(cfg))
        {
            string cxml = File.ReadAllText(cfg);
            // Old path elements are removed together with their leading whitespace before the new
            // ones are appended. In the reverse order these patterns would strip the new elements
            // too.
            cxml = Regex.Replace(cxml, "\\s*<orionpath path=\"[^\"]*\"/>", "");
            cxml = Regex.Replace(cxml, "\\s*<uopath path=\"[^\"]*\"/>", "");
            // Both index attributes are reset to 0 wherever they occur.
            cxml = Regex.Replace(cxml, "orionindex=\"[^\"]*\"", "orionindex=\"0\"");
            cxml = Regex.Replace(cxml, "uofilesindex=\"[^\"]*\"", "uofilesindex=\"0\"");
            // Plain string Replace, so the paths go in literally. With no closing data tag nothing
            // is added, and each such tag gets its own copy.
            cxml = cxml.Replace("</data>",
                "    <orionpath path=\"" + dir + "\"/>\r\n" +
                "    <uopath path=\"" + game + "\"/>\r\n</data>");
            File.WriteAllText(cfg, cxml, utf8);
        }
    }

    static void FixClassicUO(string here)
    {
        string game = Path.Combine(here, "Game");
        // The whole file is rebuilt on each launch, so earlier edits to it are replaced.
        // Backslashes in the game path are doubled to stay valid JSON escapes: C:\Games\X\Game
        // becomes C:\\Games\\X\\Game.
        string json =
            "{\r\n" +
            "  \"username\": \"\",\r\n" +
            "  \"password\": \"\",\r\n" +
            "  \"ip\": \"zenbetra.net\",\r\n" +
            "  \"port\": 5005,\r\n" +
            "  \"ultimaonlinedirectory\": \"" + game.Replace("\\", "\\\\") + "\",\r\n" +
            "  \"profilespath\": \"\",\r\n" +
            "  \"clientversion\": \"6.0.3.0\",\r\n" +
            "  \"lang\": \"\",\r\n" +
            "  \"lastservernum\": 1,\r\n" +
            "  \"last_server_name\": \"ZENBETRA\",\r\n" +
            "  \"fps\": 60,\r\n" +
            "  \"saveaccount\": false,\r\n" +
            "  \"autologin\": false,\r\n" +
            "  \"reconnect\": false,\r\n" +
            "  \"reconnect_time\": 1,\r\n" +
            "  \"login_music\": true,\r\n" +
            "  \"login_music_volume\": 70,\r\n" +
            "  \"fixed_time_step\": true,\r\n" +
            "  \"run_mouse_in_separate_thread\": true,\r\n" +
            "  \"force_driver\": 0,\r\n" +
            "  \"use_verdata\": false,\r\n" +
            "  \"encryption\": 0,\r\n" +
            "  \"plugins\": []\r\n" +
            "}\r\n";
        // Write errors propagate to Play's catch and its message box.
        File.WriteAllText(Path.Combine(here, @"ClassicUO\settings.json"), json, new UTF8Encoding(false));
    }
}

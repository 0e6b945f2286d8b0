/*
 * Runs a WPF wizard that installs or uninstalls the app through the Engine class. After the window
 * loads, command-line switches pick one path: a PNG preview, a self-test, the uninstall page, or
 * loading the manifest for the welcome page. An install goes LoadManifest, then Install_Click,
 * then RunInstall. There Engine.InstallAsync reports Progress objects, which are passed to the UI
 * thread and drawn by OnProgress and SetStep. The fields manifest, installDir, cts and busy are
 * shared by these handlers, and busy decides whether Cancel and closing the window stop the
 * install or just close.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using Shapes = System.Windows.Shapes;

namespace CineAtlasSetup
{
    public partial class MainWindow : Window
    {
        // Step order is fixed; the dots in the wizard follow this list.
        static readonly string[] StepOrder = { "download", "verify", "extract", "setup" };

        /// <summary>
        /// Null until GetManifestAsync succeeds; Install_Click and Retry_Click treat null as not
        /// yet connected and fetch again instead of installing.
        /// </summary>
        Manifest manifest;
        /// <summary>
        /// A new source is made for each RunInstall attempt; Cancel_Click and OnClosing cancel
        /// whichever one is current.
        /// </summary>
        CancellationTokenSource cts;
        /// <summary>
        /// True only while RunInstall awaits InstallAsync; it turns Cancel from closing into
        /// cancelling and makes OnClosing ask before closing.
        /// </summary>
        bool busy;
        bool uninstallMode;   // launched with --uninstall
        /// <summary>
        /// Only read on the uninstall path, where it starts removal at once and closes the window
        /// afterwards without showing the done page.
        /// </summary>
        bool quiet;
        string installDir;    // where the app is (or was) installed

        /// <summary>
        /// Maps each StepOrder key to its row's circle, label and tick path; BuildSteps fills it,
        /// and ResetSteps, SetStep and MarkAllDone restyle the entries.
        /// </summary>
        readonly Dictionary<string, (Border dot, TextBlock label, System.Windows.Shapes.Path mark)> steps
            = new Dictionary<string, (Border, TextBlock, Shapes.Path)>();

        public MainWindow()
        {
            InitializeComponent();

            // Skip(1) drops the executable path that GetCommandLineArgs puts first; a switch given
            // as the last argument without its value fails the bounds checks below and is ignored.
            var args = Environment.GetCommandLineArgs().Skip(1).ToList();
            var b = args.IndexOf("--base");
            // Trailing slashes are trimmed and exactly one is added, so "a/b//" and "a/b" both
            // become "a/b/".
            if (b >= 0 && b + 1 < args.Count) Engine.BaseUrl = args[b + 1].TrimEnd('/') + "/";
            uninstallMode = args.Contains("--uninstall");
            quiet = args.Contains("--quiet");

            // ToString(3) keeps major, minor and build, e.g. "1.2.0"; LoadManifest later prefixes
            // the app version.
            VersionText.Text = "Installer " + typeof(MainWindow).Assembly.GetName().Version.ToString(3);

            BuildSteps();

            // Drawing and mode selection wait for Loaded because DrawArt sizes everything from the
            // canvas's ActualWidth and ActualHeight, which are zero before layout. The checks run
            // in order, so --render beats --selftest, which beats --uninstall.
            Loaded += async (s, e) =>
            {
                DrawArt();
                var render = args.IndexOf("--render");
                if (render >= 0 && render + 2 < args.Count) { await RenderPreview(args[render + 1], args[render + 2]); return; }
                var test = args.IndexOf("--selftest");
                if (test >= 0 && test + 1 < args.Count) { await SelfTest(args[test + 1]); return; }

                if (uninstallMode) { ShowUninstall(); return; }
                await LoadManifest();
            };
        }

        // ---------------- pages ----------------

        async Task LoadManifest()
        {
            // A known install folder prefills the path box; otherwise the engine's default folder
            // is offered.
            var existing = Engine.InstalledDir();
            PathBox.Text = !string.IsNullOrEmpty(existing) ? existing : Engine.DefaultDir;
            // The button turns into an update only when that folder still exists on disk.
            if (!string.IsNullOrEmpty(existing) && Directory.Exists(existing))
            {
                InstallBtn.Content = "Aktualisieren";
                WelcomeText.Text = "CineAtlas ist bereits installiert. Der Installer lädt die neueste Version von download.example und ersetzt die alte – deine Favoriten und Einstellungen bleiben erhalten.";
            }
            // Disabled while the request runs so it cannot be clicked in the meantime.
            InstallBtn.IsEnabled = false;
            SizeText.Text = "…";
            try
            {
                manifest = await Engine.GetManifestAsync(CancellationToken.None);
                // The displayed size is the sum of every part's Size, formatted by Engine.Mb.
                SizeText.Text = Engine.Mb(manifest.Parts.Sum(p => p.Size));
                VersionText.Text = "Version " + manifest.Version + " · Installer " + typeof(MainWindow).Assembly.GetName().Version.ToString(3);
                WelcomeError.Text = "";
                InstallBtn.IsEnabled = true;
            }
            catch (Exception ex)
            {
                // On failure manifest stays null, so the re-enabled button now labelled for
                // reconnecting makes Install_Click call LoadManifest again.
                SizeText.Text = "offline";
                WelcomeError.Text = "Keine Verbindung zum Download-Server. Bitte Internetverbindung prüfen. (" + Short(ex) + ")";
                InstallBtn.Content = "Erneut verbinden"; InstallBtn.IsEnabled = true;
            }
        }

        async void Install_Click(object sender, RoutedEventArgs e)
        {
            // The label is reset before reloading; LoadManifest switches it back to the update
            // text if an install still exists.
            if (manifest == null) { InstallBtn.Content = "Installieren"; await LoadManifest(); return; }

            var dir = PathBox.Text.Trim();
            // GetFullPath throws on malformed input and resolves relative entries against the
            // current directory.
            try { dir = Path.GetFullPath(dir); } catch { WelcomeError.Text = "Ungültiger Speicherort."; return; }
            // After resolving, a drive root such as "C:\" has only three characters and is
            // refused.
            if (dir.Length < 4) { WelcomeError.Text = "Bitte einen Unterordner wählen."; return; }
            // A missing or empty folder, or one that already holds the manifest's executable, is
            // used as is; any other non-empty folder gets a subfolder.
            if (Directory.Exists(dir) && Directory.EnumerateFileSystemEntries(dir).Any() &&
                !File.Exists(Path.Combine(dir, manifest.Exe)))
            {
                // Do not install beside somebody else's files; use a subfolder instead.
                dir = Path.Combine(dir, "CineAtlas");
            }
            // Shared with RunInstall's done text and with Launch.
            installDir = dir;

            await RunInstall();
        }

        async Task RunInstall()
        {
            // RunInstall also serves Retry, so buttons, titles and step rows are reset on every
            // attempt.
            Show(PageProgress);
            ProgKicker.Text = "WIRD INSTALLIERT"; ProgTitle.Text = "CineAtlas wird geladen";
            RetryBtn.Visibility = Visibility.Collapsed; CancelBtn.Content = "Abbrechen"; CancelBtn.IsEnabled = true;
            ResetSteps();

            busy = true;
            // A cancelled source cannot be reset, so each attempt gets a fresh one.
            cts = new CancellationTokenSource();
            try
            {
                // BeginInvoke queues OnProgress on the dispatcher, so the callback can be invoked
                // from any thread without touching controls directly.
                await Engine.InstallAsync(manifest, installDir,
                    ChkDesktop.IsChecked == true, ChkStart.IsChecked == true,
                    p => Dispatcher.BeginInvoke(new Action(() => OnProgress(p))), cts.Token, true);
                // Cleared before the done page appears so closing afterwards no longer asks for
                // confirmation.
                busy = false;

                MarkAllDone();
                if (ChkLaunch.IsChecked == true) Launch();
                DoneText.Text = "CineAtlas " + manifest.Version + " wurde in „" + installDir + "“ installiert. Suche einfach nach einem Film oder einer Serie – alle Drehorte erscheinen sofort auf der Karte.";
                Show(PageDone);
            }
            catch (OperationCanceledException)
            {
                busy = false;
                ProgKicker.Text = "ABGEBROCHEN"; ProgTitle.Text = "Installation abgebrochen";
                ProgStatus.Text = "Bereits geladene Pakete bleiben zwischengespeichert – beim nächsten Versuch geht es dort weiter.";
                RetryBtn.Visibility = Visibility.Visible; CancelBtn.Content = "Schließen";
            }
            catch (Exception ex)
            {
                // Any other failure shows the shortened innermost message and offers Retry, which
                // reruns RunInstall with the same manifest and folder.
                busy = false;
                ProgKicker.Text = "FEHLER"; ProgTitle.Text = "Das hat nicht geklappt";
                ProgStatus.Text = Short(ex);
                RetryBtn.Visibility = Visibility.Visible; CancelBtn.Content = "Schließen";
            }
        }

        /// <summary>
        /// Maps step-local progress onto one bar: download covers 0–82 %, verify 82–88 %, extract
        /// 88–98 %, and any other step shows 99 %. For example, download with Done 60817408 of
        /// 96468992 gives 0.630 × 0.82 ≈ 0.517, shown as "51 %".
        /// </summary>
        void OnProgress(Progress p)
        {
            SetStep(p.Step);
            ProgStatus.Text = p.Status;

            // A Total of zero or less yields 0 instead of dividing by zero, and Done beyond Total
            // is clamped to 1.
            double frac = p.Total > 0 ? Math.Min(1, (double)p.Done / p.Total) : 0;
            if (p.Step == "download") frac *= 0.82;
            else if (p.Step == "verify") frac = 0.82 + frac * 0.06;
            else if (p.Step == "extract") frac = 0.88 + frac * 0.10;
            else frac = 0.99;

            // The bar is treated as full at 1000, the value MarkAllDone sets for 100 %.
            Bar.Value = frac * 1000;
            ProgPercent.Text = Math.Floor(frac * 100) + " %";
            if (p.Step == "download")
            {
                ProgBytes.Text = Engine.Mb(p.Done) + " von " + Engine.Mb(p.Total);
                if (p.Speed > 0)
                {
                    // Remaining bytes divided by Speed in bytes per second; (96468992 − 60817408)
                    // / 10066329.6 ≈ 3.5 s, and eta.Seconds then shows "3 s".
                    var eta = TimeSpan.FromSeconds((p.Total - p.Done) / p.Speed);
                    // The German culture gives a decimal comma, so 10066329.6 B/s shows as "9,6
                    // MB/s"; times of a minute or more show whole minutes plus leftover seconds.
                    ProgSpeed.Text = (p.Speed / 1048576.0).ToString("0.0", new System.Globalization.CultureInfo("de-DE")) + " MB/s · noch " +
                        (eta.TotalMinutes >= 1 ? string.Format("{0} min {1} s", (int)eta.TotalMinutes, eta.Seconds) : string.Format("{0} s", eta.Seconds));
                }
            }
            else { ProgBytes.Text = ""; ProgSpeed.Text = ""; }
        }

        // Step rows are built in code so they can be ticked off one after another.
        void BuildSteps()
        {
            // Every key in StepOrder needs an entry here, or the lookup below throws.
            var labels = new Dictionary<string, string> {
                { "download", "App herunterladen" },
                { "verify",   "Integrität prüfen (SHA-256)" },
                { "extract",  "Dateien entpacken" },
                { "setup",    "Verknüpfungen & Systemeintrag" }
            };
            foreach (var key in StepOrder)
            {
                // Each row is a grid with the circle at the left and the label indented 34 px past
                // it; the tick sits inside the circle, hidden until the step is done.
                var row = new Grid { Margin = new Thickness(0, 0, 0, 11) };
                var dot = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
                    BorderThickness = new Thickness(1.5), BorderBrush = Brush("#343946"), Background = Brush("#15181E"),
                    HorizontalAlignment = HorizontalAlignment.Left };
                var mark = new System.Windows.Shapes.Path { Data = System.Windows.Media.Geometry.Parse("M 6 11 L 9.5 14.5 L 16 8"),
                    Stroke = System.Windows.Media.Brushes.White, StrokeThickness = 2,
                    StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
                    Visibility = Visibility.Hidden };
                dot.Child = mark;
                var label = new TextBlock { Text = labels[key], Foreground = Brush("#6B7180"), FontSize = 13.5, Margin = new Thickness(34, 2, 0, 0) };
                row.Children.Add(dot); row.Children.Add(label);
                Steps.Children.Add(row);
                steps[key] = (dot, label, mark);
            }
        }

        /// <summary>
        /// Restores the idle look BuildSteps gives every row and clears the bar and texts, since
        /// SetStep never resets rows after the active one.
        /// </summary>
        void ResetSteps()
        {
            foreach (var s in steps.Values)
            {
                s.dot.Background = Brush("#15181E"); s.dot.BorderBrush = Brush("#343946");
                s.mark.Visibility = Visibility.Hidden; s.label.Foreground = Brush("#6B7180");
                s.dot.Effect = null;
            }
            Bar.Value = 0; ProgPercent.Text = "0 %"; ProgBytes.Text = ""; ProgSpeed.Text = "";
        }

        void SetStep(string key)
        {
            // Rows before the key's position get the done look, the matching row gets the glow,
            // and later rows are left as they are. A key not in StepOrder gives -1, so no row
            // changes.
            int active = Array.IndexOf(StepOrder, key);
            for (int i = 0; i < StepOrder.Length; i++)
            {
                var s = steps[StepOrder[i]];
                if (i < active) { s.dot.Background = (System.Windows.Media.Brush)FindResource("AccentGrad"); s.dot.BorderBrush = Brush("#E23744"); s.mark.Visibility = Visibility.Visible; s.label.Foreground = Brush("#9AA0AC"); s.dot.Effect = null; }
                else if (i == active) { s.dot.Background = Brush("#15181E"); s.dot.BorderBrush = Brush("#E23744"); s.mark.Visibility = Visibility.Hidden; s.label.Foreground = Brush("#F2F3F5"); s.dot.Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Color.FromRgb(226, 55, 68), BlurRadius = 12, ShadowDepth = 0, Opacity = 0.8 }; }
            }
        }

        void MarkAllDone()
        {
            SetStep("done");
            // Gives every row the filled circle and tick; labels keep whatever colour SetStep last
            // gave them.
            foreach (var s in steps.Values) { s.dot.Background = (System.Windows.Media.Brush)FindResource("AccentGrad"); s.dot.BorderBrush = Brush("#E23744"); s.mark.Visibility = Visibility.Visible; s.dot.Effect = null; }
            Bar.Value = 1000; ProgPercent.Text = "100 %";
        }

        void ShowUninstall()
        {
            // When Engine reports null, the folder of the running executable is used; an empty
            // string is not replaced.
            installDir = Engine.InstalledDir() ?? Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            UninstText.Text = "CineAtlas wird aus „" + installDir + "“ entfernt, zusammen mit den Verknüpfungen und dem Eintrag unter „Apps & Features“.";
            Show(PageUninstall);
            // Quiet mode passes null sender and args, which the handler never reads.
            if (quiet) Uninstall_Click(null, null);
        }

        async void Uninstall_Click(object sender, RoutedEventArgs e)
        {
            UninstallBtn.IsEnabled = false;
            // The checkbox is read here on the UI thread because the lambda below runs on a pool
            // thread, where WPF controls cannot be accessed.
            bool ud = ChkUserData.IsChecked == true;
            await Task.Run(() => Engine.Uninstall(installDir, ud));
            if (quiet) { Close(); return; }
            DoneTitle.Text = "CineAtlas wurde entfernt"; DoneText.Text = "Danke fürs Ausprobieren! Du kannst CineAtlas jederzeit wieder von download.example installieren.";
            // The done page is reused with new texts; its launch button is hidden because there is
            // nothing left to start.
            LaunchBtn.Visibility = Visibility.Collapsed; Show(PageDone);
        }

        void Launch_Click(object sender, RoutedEventArgs e) { Launch(); Close(); }

        void Launch()
        {
            // Starts the manifest's executable from the install folder via the shell; any failure
            // is swallowed so the wizard can still finish or close.
            try { System.Diagnostics.Process.Start(new ProcessStartInfo(Path.Combine(installDir, manifest.Exe)) { WorkingDirectory = installDir, UseShellExecute = true }); } catch { }
        }

        async void Retry_Click(object sender, RoutedEventArgs e)
        {
            // A null manifest means the failure came before connecting, so it goes back to the
            // welcome page and fetches again.
            if (manifest == null) { Show(PageWelcome); await LoadManifest(); }
            else await RunInstall();
        }

        /// <summary>
        /// While busy it only requests cancellation and disables itself so it cannot fire twice;
        /// RunInstall's catch then shows the cancelled state.
        /// </summary>
        void Cancel_Click(object sender, RoutedEventArgs e) { if (busy) { cts?.Cancel(); CancelBtn.IsEnabled = false; } else Close(); }

        void Browse_Click(object sender, RoutedEventArgs e)
        {
            // The folder dialog comes from Windows Forms. The chosen path gets the app's folder
            // name appended unless it already ends with it (case-insensitive, trailing backslashes
            // ignored).
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog { Description = "Wo soll CineAtlas installiert werden?", SelectedPath = PathBox.Text, ShowNewFolderButton = true })
            {
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    var p = dlg.SelectedPath;
                    if (!p.TrimEnd('\\').EndsWith("CineAtlas", StringComparison.OrdinalIgnoreCase)) p = Path.Combine(p, "CineAtlas");
                    PathBox.Text = p;
                }
            }
        }

        // --- frameless window chrome ---
        void TitleBar_MouseDown(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
        void Min_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        void Close_Click(object sender, RoutedEventArgs e) => Close();
        /// <summary>
        /// While installing, a No answer cancels the close; otherwise any running install's token
        /// is cancelled before the window closes.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (busy && MessageBox.Show(this, "Die Installation läuft noch. Wirklich abbrechen?", "CineAtlas Setup", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            { e.Cancel = true; return; }
            cts?.Cancel();
            base.OnClosing(e);
        }

        // --- page transitions: cross-fade + a slight rise ---
        void Show(FrameworkElement page)
        {
            // Only the requested page stays visible. It restarts at opacity 0 and fades in over
            // 260 ms while a fresh transform slides it up 10 px over 320 ms.
            foreach (var el in new FrameworkElement[] { PageWelcome, PageProgress, PageDone, PageUninstall })
                el.Visibility = ReferenceEquals(el, page) ? Visibility.Visible : Visibility.Collapsed;
            page.Opacity = 0;
            page.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260)));
            var t = new TranslateTransform(0, 10);
            page.RenderTransform = t;
            t.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(320)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        }

        /// <summary>
        /// Parses both "#RRGGBB" and "#AARRGGBB" forms and creates a new brush on every call.
        /// </summary>
        static System.Windows.Media.SolidColorBrush Brush(string hex)
        {
            return new System.Windows.Media.SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        }

        /// <summary>
        /// Uses the innermost exception's message and cuts it to 180 characters plus an ellipsis.
        /// </summary>
        static string Short(Exception ex) { var m = ex.GetBaseException().Message; return m.Length > 180 ? m.Substring(0, 180) + " …" : m; }

        /// Background art: faint map lines, pulsing pins and a dashed route that
        /// keeps flowing between them for the whole wizard.
        void DrawArt()
        {
            // Sized from the canvas once at load; nothing redraws the art when the window is
            // resized.
            double w = Art.ActualWidth, h = Art.ActualHeight;
            var faint = Brush("#1FFFFFFF");

            for (int k = 0; k < 9; k++)
            {
                // Nine horizontal curves start 6 % down, 7.5 % apart, and overhang 20 px on each
                // side. The control point moves 6 px per line, so k=0 bows 26 px up while k=8 bows
                // 22 px down.
                double y = h * 0.06 + k * (h * 0.075);
                Art.Children.Add(new Shapes.Path
                {
                    Stroke = faint, StrokeThickness = 1,
                    Data = System.Windows.Media.Geometry.Parse(string.Format("M -20 {0} Q {1} {2} {3} {4}", y, w / 2, y - 26 + k * 6, w + 20, y))
                });
            }
            for (int k = 0; k < 7; k++)
            {
                // Seven vertical curves are spread (w + 60) / 6 apart across an area 30 px wider
                // on each side; the middle one (k=3) runs straight, and the outer ones lean
                // further as k moves away from 3.
                double x = -30 + k * (w + 60) / 6.0;
                Art.Children.Add(new Shapes.Path
                {
                    Stroke = faint, StrokeThickness = 1,
                    Data = System.Windows.Media.Geometry.Parse(string.Format("M {0} -10 Q {1} {2} {3} {4}", x, x + (k - 3) * 14, h * 0.35, x + (k - 3) * 30, h * 0.75))
                });
            }

            // Pin positions are fractions of the canvas width and height, so they scale with the
            // window size at load.
            var pins = new[] { (0.22,0.16), (0.58,0.11), (0.80,0.27), (0.36,0.33), (0.66,0.42), (0.14,0.47), (0.47,0.22), (0.88,0.13) };
            // The fixed seed gives the same pulse offsets on every run.
            var rnd = new Random(7);
            foreach (var (fx, fy) in pins)
            {
                double px = fx * w, py = fy * h;
                var ring  = new Shapes.Ellipse { Width = 10, Height = 10, Stroke = Brush("#E23744"), StrokeThickness = 1.5, RenderTransformOrigin = new Point(0.5, 0.5) };
                var scale = new ScaleTransform(1, 1);
                ring.RenderTransform = scale;
                System.Windows.Controls.Canvas.SetLeft(ring, px - 5); System.Windows.Controls.Canvas.SetTop(ring, py - 5);
                var dot = new Shapes.Ellipse { Width = 7, Height = 7, Fill = Brush("#FF5A6A") };
                dot.Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Color.FromRgb(226, 55, 68), BlurRadius = 14, ShadowDepth = 0, Opacity = 1 };
                System.Windows.Controls.Canvas.SetLeft(dot, px - 3.5); System.Windows.Controls.Canvas.SetTop(dot, py - 3.5);
                Art.Children.Add(ring); Art.Children.Add(dot);

                // Each ring starts after a random delay of up to 2.2 s so the pins do not pulse in
                // step. Every 2.4 s it grows to 4.2× while fading from 0.9 to 0.
                var begin = TimeSpan.FromMilliseconds(rnd.Next(0, 2200));
                var cycle = TimeSpan.FromSeconds(2.4);
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, 4.2, cycle) { BeginTime = begin, RepeatBehavior = RepeatBehavior.Forever });
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1, 4.2, cycle) { BeginTime = begin, RepeatBehavior = RepeatBehavior.Forever });
                ring.BeginAnimation(OpacityProperty, new DoubleAnimation(0.9, 0, cycle) { BeginTime = begin, RepeatBehavior = RepeatBehavior.Forever });
            }

            // The route passes through four of the pins, at fractions (0.14, 0.47), (0.36, 0.33),
            // (0.66, 0.42) and (0.80, 0.27); the T segments continue the curve smoothly from the
            // one control point.
            var route = new Shapes.Path
            {
                Stroke = Brush("#66E23744"), StrokeThickness = 1.4, StrokeDashArray = new System.Windows.Media.DoubleCollection { 3, 4 },
                Data = System.Windows.Media.Geometry.Parse(string.Format("M {0} {1} Q {2} {3} {4} {5} T {6} {7} T {8} {9}",
                    0.14*w, 0.47*h, 0.25*w, 0.25*h, 0.36*w, 0.33*h, 0.66*w, 0.42*h, 0.80*w, 0.27*h))
            };
            Art.Children.Add(route);
            // A dash plus gap is 3 + 4 = 7 stroke widths, so shifting by 70 moves exactly ten
            // periods and the 4 s loop restarts without a visible jump.
            var flow = new DoubleAnimation(0, -70, TimeSpan.FromSeconds(4)) { RepeatBehavior = RepeatBehavior.Forever };
            route.BeginAnimation(Shapes.Shape.StrokeDashOffsetProperty, flow);
        }

        /// Exercises the real download/verify/extract path against a scratch directory
        /// without registering it; exits with 0 when the app's executable is in place,
        /// 3 when it is missing and 1 on any error.
        async Task SelfTest(string dir)
        {
            try
            {
                // Unlike LoadManifest, a failed fetch here goes straight to the catch and exit
                // code 1.
                manifest = await Engine.GetManifestAsync(CancellationToken.None);
                installDir = dir;
                Show(PageProgress);
                // Both shortcut options are off and the token cannot be cancelled, so the run ends
                // only by completing or throwing.
                await Engine.InstallAsync(manifest, dir, false, false, p =>
                    Dispatcher.BeginInvoke(new Action(() => OnProgress(p))), CancellationToken.None,
                    false);
                Application.Current.Shutdown(File.Exists(Path.Combine(dir, manifest.Exe)) ? 0 : 3);
            }
            catch (Exception ex)
            {
                // The full exception, including the stack trace, goes to a fixed file in the temp
                // folder, overwriting the previous one, before exiting.
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "CineAtlasSetup-selftest.log"), ex.ToString());
                Application.Current.Shutdown(1);
            }
        }

        /// Captures any page as a PNG so design changes can be reviewed without the
        /// installer ever touching the network – handy for screenshots.
        async Task RenderPreview(string page, string file)
        {
            // Fixed sample texts replace the manifest values so the captured page looks the same
            // on every run.
            PathBox.Text = Engine.DefaultDir;
            SizeText.Text = "92,4 MB";
            VersionText.Text = "Version 1.0.0 · Installer 1.0.0";
            // This sample progress is the case worked in OnProgress: 51 % of the bar, about 9,6
            // MB/s, and roughly 3 s left.
            if (page == "progress") { Show(PageProgress); ResetSteps(); OnProgress(new Progress { Step = "download", Status = "Lade Paket 3 von 4 …", Done = 60817408, Total = 96468992, Speed = 10066329.6 }); }
            else if (page == "done")        Show(PageDone);
            else if (page == "uninstall")   { installDir = Engine.DefaultDir; UninstText.Text = "CineAtlas wird aus „" + installDir + "“ entfernt, zusammen mit den Verknüpfungen und dem Eintrag unter „Apps & Features“."; Show(PageUninstall); }
            else                            Show(PageWelcome);

            // Let the page transition finish before capturing.
            await Task.Delay(1400);
            // Twice the window size at 192 DPI gives a picture at double resolution.
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap((int)ActualWidth * 2, (int)ActualHeight * 2, 192, 192, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(this);
            var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
            // File.Create overwrites any existing file at that path.
            using (var fs = File.Create(file)) enc.Save(fs);
            Close();
        }
    }
}

/*
 * Installs and runs a looping video as the desktop background. With no recognised switch, a setup
 * dialog is shown; it copies the running executable and an embedded MP4 resource into a per-user
 * folder, optionally writes a sign-in Run entry, and then launches the installed copy with
 * --wallpaper. That mode takes a per-session mutex, finds a desktop window that sits behind the
 * icons, and runs a WallpaperContext. The context reparents a borderless VideoForm into that
 * window and adds tray commands. VideoForm hosts a WPF MediaElement inside Windows Forms, and
 * DesktopHost wraps the user32 calls that find and attach to the desktop layer; the other switches
 * exercise these pieces one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using MediaElement = System.Windows.Controls.MediaElement;
using MediaState = System.Windows.Controls.MediaState;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Windows.Media;
using Microsoft.Win32;

namespace SolsaRen {
    static class Program {
        internal const string AppName = "Bluecrest Live Wallpaper";
        /// <summary>
        /// Value name inside the current user's Run key. SetStartWithWindows writes and deletes it,
        /// and StartsWithWindows tests for it, so all three go through this one constant.
        /// </summary>
        internal const string RunKeyName = "ElsaNorLiveWallpaper";
        /// <summary>
        /// Every installed file lives under the current user's local application data folder.
        /// Install writes InstalledExe and InstalledVideo, and both the Run entry and RunWallpaper
        /// read these same fixed paths back.
        /// </summary>
        internal static readonly string InstallDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElsaNor", "LiveWallpaper");
        internal static readonly string InstalledExe = Path.Combine(InstallDir, "MELNEDEX-Wallpaper.exe");
        internal static readonly string InstalledVideo = Path.Combine(InstallDir, "wallpaper.mp4");

        /// <summary>
        /// Windows Forms dialogs and the WPF MediaElement hosted through ElementHost both need a
        /// single-threaded apartment.
        /// </summary>
        [STAThread]
        static int Main(string[] args) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Only args[0] is examined, and the switches are tested in order. Any other first
            // argument, or none at all, falls through to the setup dialog.
            if (args.Length > 0 && args[0] == "--self-test") return SelfTest();
            if (args.Length > 0 && args[0] == "--inspect-desktop") { DesktopHost.PrintDesktopWindows(); return 0; }
            if (args.Length > 0 && args[0] == "--preview") {
                // Preview extracts to a fixed temp file name. ExtractVideo uses File.Create, so
                // each run overwrites the previous copy.
                string previewPath = Path.Combine(Path.GetTempPath(), "melnedex-wallpaper-preview.mp4");
                ExtractVideo(previewPath);
                Application.Run(new VideoForm(previewPath, true));
                return 0;
            }
            if (args.Length > 0 && args[0] == "--desktop-test") {
                string testPath = Path.Combine(Path.GetTempPath(), "melnedex-wallpaper-desktop-test.mp4");
                ExtractVideo(testPath);
                // FindWorkerWindow may return zero here; Attach then returns false and the process
                // exits with 1.
                IntPtr testHost = DesktopHost.FindWorkerWindow();
                var form = new VideoForm(testPath, false);
                if (!DesktopHost.Attach(form, testHost)) { form.Dispose(); Console.Error.WriteLine("desktop_attach=false"); return 1; }
                Console.WriteLine("desktop_attach=true");
                // The timer closes the form after five seconds so that Application.Run returns and
                // the test ends with 0.
                var timer = new System.Windows.Forms.Timer { Interval = 5000 };
                timer.Tick += delegate {
                    timer.Stop();
                    form.Close();
                };
                // Attach has already shown the form, but the media uses manual loading and stays
                // still until BeginPlayback calls Play.
                form.BeginPlayback();
                timer.Start();
                Application.Run(form);
                timer.Dispose();
                return 0;
            }
            if (args.Length > 0 && args[0] == "--wallpaper") { RunWallpaper(); return 0; }
            // Cancelling or closing the dialog returns 0 without touching the disk or the
            // registry.
            using (var setup = new SetupForm()) {
                if (setup.ShowDialog() != DialogResult.OK) return 0;
                try {
                    Install(setup.StartWithWindows);
                    // The wallpaper runs as a separate process from the installed copy, not inside
                    // this setup process, which returns right after the launch.
                    Process.Start(new ProcessStartInfo(InstalledExe, "--wallpaper") { UseShellExecute = false });
                    return 0;
                } catch (Exception ex) {
                    MessageBox.Show("The wallpaper could not be installed: " + ex.Message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 1;
                }
            }
        }

        /// <summary>
        /// Steps run in order: folder, executable, video, Run entry. If a later step throws, the
        /// earlier ones stay done, and Main shows the exception message.
        /// </summary>
        static void Install(bool startWithWindows) {
            Directory.CreateDirectory(InstallDir);
            string current = Assembly.GetExecutingAssembly().Location;
            // The copy is skipped when already running from InstalledExe, because a file cannot be
            // copied onto itself. The comparison ignores case, as Windows paths do.
            if (!string.Equals(Path.GetFullPath(current), Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase)) File.Copy(current, InstalledExe, true);
            ExtractVideo(InstalledVideo);
            SetStartWithWindows(startWithWindows);
        }

        /// <summary>
        /// Shared by preview, desktop-test and Install. It throws if the resource is absent, so no
        /// empty video file is ever created.
        /// </summary>
        static void ExtractVideo(string path) {
            using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("melnedex.wallpaper.mp4")) {
                if (source == null) throw new InvalidOperationException("The packaged video is missing.");
                using (var output = File.Create(path)) source.CopyTo(output);
            }
        }

        /// <summary>
        /// The stored command quotes the exe path so spaces in the profile path survive. Disabling
        /// passes throwOnMissingValue false, so removing an absent entry does nothing.
        /// </summary>
        internal static void SetStartWithWindows(bool enabled) {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true)) {
                if (key == null) throw new InvalidOperationException("Windows startup settings are unavailable.");
                if (enabled) key.SetValue(RunKeyName, "\"" + InstalledExe + "\" --wallpaper");
                else key.DeleteValue(RunKeyName, false);
            }
        }

        /// <summary>
        /// Opens the key read-only. A missing key and a missing value both give false, and only the
        /// value's presence is checked, not the path it holds.
        /// </summary>
        internal static bool StartsWithWindows() {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                return key != null && key.GetValue(RunKeyName) != null;
        }

        /// <summary>
        /// Prints key=value lines for diagnostics and returns 1 on the first failure. Its last
        /// check calls FindWorkerWindow, which may send a message to Progman.
        /// </summary>
        static int SelfTest() {
            try {
                using (Stream video = Assembly.GetExecutingAssembly().GetManifestResourceStream("melnedex.wallpaper.mp4")) {
                    if (video == null || video.Length < 1024) throw new Exception("Video resource missing.");
                    // Bytes 4 to 7 of an ISO base media file hold the first box type, which is
                    // "ftyp" for MP4. A stream shorter than 1024 bytes has already been rejected
                    // above.
                    var header = new byte[4]; video.Position = 4; if (video.Read(header,0,4) != 4 || System.Text.Encoding.ASCII.GetString(header) != "ftyp") throw new Exception("Video resource is not an MP4.");
                    Console.WriteLine("video_bytes=" + video.Length);
                }
                Console.WriteLine("windows_media=" + (typeof(MediaElement) != null));
                Console.WriteLine("desktop_host_available=" + (DesktopHost.FindWorkerWindow() != IntPtr.Zero));
                return 0;
            } catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
        }

        static void RunWallpaper() {
            bool createdNew;
            // The Mutex is created already owned, and its name is in the Local namespace, so a
            // second --wallpaper launch in the same session leaves silently. The using block keeps
            // the mutex held for the whole Application.Run.
            using (new Mutex(true, @"Local\ElsaNorLiveWallpaper", out createdNew)) {
                if (!createdNew) return;
                // Checks the installed video, not the resource, because this mode plays from
                // InstallDir.
                if (!File.Exists(InstalledVideo)) { MessageBox.Show("The wallpaper video is missing. Please run the downloaded setup again.", AppName, MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
                IntPtr host = DesktopHost.FindWorkerWindow();
                if (host == IntPtr.Zero) { MessageBox.Show("Windows did not provide a desktop wallpaper layer. Your wallpaper was not changed.", AppName, MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
                // Catches the exception WallpaperContext throws when Attach fails, as well as any
                // error while the loop runs.
                try { Application.Run(new WallpaperContext(InstalledVideo, host)); }
                catch (Exception ex) { MessageBox.Show("The wallpaper could not start: " + ex.Message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }
    }

    /// <summary>
    /// The dialog has a fixed size because its minimum and maximum sizes equal its size. The
    /// checkbox starts unchecked, so a Run entry is written only when the user opts in.
    /// </summary>
    sealed class SetupForm : Form {
        readonly CheckBox startup;
        /// <summary>
        /// Main reads this after ShowDialog returns; the form is still undisposed inside its using
        /// block.
        /// </summary>
        internal bool StartWithWindows { get { return startup.Checked; } }

        internal SetupForm() {
            Text = Program.AppName;
            Width = 510; Height = 315; MinimumSize = new System.Drawing.Size(510,315); MaximumSize = new System.Drawing.Size(510,315);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = System.Drawing.Color.FromArgb(18,18,21); ForeColor = System.Drawing.Color.FromArgb(241,235,223); Font = new System.Drawing.Font("Segoe UI", 10f);
            var eyebrow = new Label { Text = "BLUECREST", Left = 28, Top = 25, Width = 430, ForeColor = System.Drawing.Color.FromArgb(220,196,146), Font = new System.Drawing.Font("Segoe UI", 10f, System.Drawing.FontStyle.Bold) };
            var title = new Label { Text = "Set this as your live wallpaper?", Left = 28, Top = 67, Width = 450, Height = 44, Font = new System.Drawing.Font("Segoe UI", 17f, System.Drawing.FontStyle.Regular) };
            var text = new Label { Text = "The app will play the 4K video and its original sound behind your desktop icons. It stays in the system tray so you can mute, pause or quit at any time. No other wallpaper software is needed.", Left = 28, Top = 122, Width = 445, Height = 70, ForeColor = System.Drawing.Color.FromArgb(195,190,181) };
            startup = new CheckBox { Text = "Start automatically when I sign in to Windows", Left = 28, Top = 201, Width = 440, Checked = false, ForeColor = System.Drawing.Color.FromArgb(220,210,191) };
            var set = new Button { Text = "Yes, set wallpaper", Left = 266, Top = 244, Width = 194, Height = 33, BackColor = System.Drawing.Color.FromArgb(220,196,146), ForeColor = System.Drawing.Color.FromArgb(25,22,18), FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Not now", Left = 28, Top = 244, Width = 104, Height = 33, BackColor = System.Drawing.Color.FromArgb(35,35,38), ForeColor = ForeColor, FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.Cancel };
            // Enter triggers the OK button and Escape triggers Cancel; their DialogResult values
            // close the dialog.
            AcceptButton = set; CancelButton = cancel;
            Controls.AddRange(new Control[] { eyebrow, title, text, startup, set, cancel });
        }
    }

    /// <summary>
    /// An application context with no main form. The loop ends only through ExitThread, which the
    /// Quit item and the video form's closing both call.
    /// </summary>
    sealed class WallpaperContext : ApplicationContext {
        readonly VideoForm video;
        readonly NotifyIcon tray;
        bool closing;

        internal WallpaperContext(string videoPath, IntPtr desktopHost) {
            video = new VideoForm(videoPath, false);
            // On failure the form is disposed and the exception propagates, so Application.Run
            // never starts.
            if (!DesktopHost.Attach(video, desktopHost)) {
                video.Dispose();
                throw new InvalidOperationException("Windows did not provide a usable desktop layer. Nothing was changed.");
            }
            // If VideoForm closes itself, for example after MediaFailed, the message loop ends
            // too.
            video.FormClosed += delegate { ExitThread(); };
            var menu = new ContextMenuStrip();
            menu.Items.Add("Pause / resume", null, delegate { video.TogglePlayback(); });
            var sound = new ToolStripMenuItem("Mute sound");
            // ToggleMute returns the new mute state, so the check mark always follows the player.
            sound.Click += delegate { sound.Checked = video.ToggleMute(); };
            menu.Items.Add(sound);
            var startup = new ToolStripMenuItem("Start with Windows"); startup.Checked = Program.StartsWithWindows();
            // The check mark flips only after the registry write succeeds, so a failed write
            // leaves the menu showing the real state.
            startup.Click += delegate { try { Program.SetStartWithWindows(!startup.Checked); startup.Checked = !startup.Checked; } catch (Exception ex) { MessageBox.Show(ex.Message, Program.AppName); } };
            menu.Items.Add(startup);
            menu.Items.Add("Quit wallpaper", null, delegate { ExitThread(); });
            tray = new NotifyIcon { Icon = System.Drawing.SystemIcons.Application, Text = Program.AppName, ContextMenuStrip = menu, Visible = true };
            tray.DoubleClick += delegate { video.TogglePlayback(); };
            // Playback starts last, once attachment has succeeded and the tray icon is visible.
            video.BeginPlayback();
        }

        /// <summary>
        /// Closing the video raises FormClosed, which calls ExitThread again. The closing flag
        /// makes that second call return at once instead of disposing twice.
        /// </summary>
        protected override void ExitThreadCore() {
            if (closing) return;
            closing = true;
            if (tray != null) { tray.Visible = false; tray.Dispose(); }
            if (video != null) { video.Close(); video.Dispose(); }
            base.ExitThreadCore();
        }
    }

    /// <summary>
    /// A form used in two modes. Preview is a normal sizable 960x540 window; otherwise the form is
    /// borderless, hidden from the taskbar and sized to the primary screen for Attach to place.
    /// </summary>
    sealed class VideoForm : Form {
        readonly MediaElement media;
        bool playing;
        readonly bool preview;

        internal VideoForm(string videoPath, bool previewMode) {
            preview = previewMode;
            Text = Program.AppName + (preview ? " — preview" : "");
            FormBorderStyle = preview ? FormBorderStyle.Sizable : FormBorderStyle.None;
            ShowInTaskbar = preview;
            StartPosition = preview ? FormStartPosition.CenterScreen : FormStartPosition.Manual;
            Width = preview ? 960 : Screen.PrimaryScreen.Bounds.Width;
            Height = preview ? 540 : Screen.PrimaryScreen.Bounds.Height;
            BackColor = System.Drawing.Color.Black;

            // With Manual loading nothing plays until Play is called. UniformToFill crops instead
            // of letterboxing, and the Uri needs an absolute path, which every caller builds with
            // Path.Combine from absolute roots.
            media = new MediaElement {
                LoadedBehavior = MediaState.Manual,
                UnloadedBehavior = MediaState.Stop,
                Stretch = Stretch.UniformToFill,
                Volume = 1.0,
                Source = new Uri(videoPath, UriKind.Absolute)
            };
            // Loops by rewinding to zero and playing again each time the video ends.
            media.MediaEnded += delegate { media.Position = TimeSpan.Zero; media.Play(); };
            // Shows the error and closes the form. In wallpaper mode this ends the app through the
            // FormClosed handler.
            media.MediaFailed += delegate(object sender, System.Windows.ExceptionRoutedEventArgs args) {
                MessageBox.Show("Windows could not play the video: " + args.ErrorException.Message, Program.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            };
            var host = new ElementHost { Dock = DockStyle.Fill, Child = media };
            Controls.Add(host);
            // Only preview starts itself; the other modes call BeginPlayback after Attach
            // succeeds.
            if (preview) Shown += delegate { BeginPlayback(); };
        }

        /// <summary>
        /// The playing flag is set to true here, so the first TogglePlayback pauses.
        /// </summary>
        internal void BeginPlayback() { media.Play(); playing = true; }
        internal void TogglePlayback() { if (playing) media.Pause(); else media.Play(); playing = !playing; }
        internal bool ToggleMute() { media.IsMuted = !media.IsMuted; return media.IsMuted; }
    }

    static class DesktopHost {
        const int GWL_STYLE = -16;
        const int WS_CHILD = 0x40000000;
        /// <summary>
        /// 0x80000000 exceeds int.MaxValue, so an unchecked cast is needed to fit it into the
        /// signed style value.
        /// </summary>
        const int WS_POPUP = unchecked((int)0x80000000);
        const uint SMTO_NORMAL = 0;
        const uint SWP_NOACTIVATE = 0x0010;
        const uint SWP_SHOWWINDOW = 0x0040;
        [StructLayout(LayoutKind.Sequential)] struct RECT { public int Left, Top, Right, Bottom; }
        [DllImport("user32.dll", CharSet = CharSet.Auto)] static extern IntPtr FindWindow(string cls, string title);
        [DllImport("user32.dll", CharSet = CharSet.Auto)] static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string cls, string title);
        [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);
        [DllImport("user32.dll")] static extern IntPtr SendMessageTimeout(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam, uint flags, uint timeout, out IntPtr result);
        [DllImport("user32.dll")] static extern IntPtr SetParent(IntPtr child, IntPtr parent);
        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] static extern int GetWindowLong(IntPtr hwnd, int index);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongW")] static extern int SetWindowLong(IntPtr hwnd, int index, int value);
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);
        [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int width, int height, uint flags);
        delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

        /// <summary>
        /// Prints Progman's handle, then enumerates top-level windows. For each one of class
        /// WorkerW or Progman, or holding a SHELLDLL_DefView child, it prints the handle, icon
        /// view, visibility and rectangle. The callback returns true so enumeration continues.
        /// </summary>
        internal static void PrintDesktopWindows() {
            Console.WriteLine("progman=" + FindWindow("Progman", null));
            EnumWindows(delegate(IntPtr hwnd, IntPtr unused) {
                var cls = new System.Text.StringBuilder(128); GetClassName(hwnd, cls, cls.Capacity);
                IntPtr view = FindWindowEx(hwnd, IntPtr.Zero, "SHELLDLL_DefView", null);
                if (cls.ToString()=="WorkerW" || cls.ToString()=="Progman" || view != IntPtr.Zero) { RECT r; GetWindowRect(hwnd, out r); Console.WriteLine("top="+hwnd+" class="+cls+" defview="+view+" visible="+IsWindowVisible(hwnd)+" rect="+r.Left+","+r.Top+","+r.Right+","+r.Bottom); }
                return true;
            }, IntPtr.Zero);
        }
        [DllImport("user32.dll", CharSet=CharSet.Auto)] static extern int GetClassName(IntPtr hwnd, System.Text.StringBuilder name, int maxCount);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll")] static extern IntPtr GetParent(IntPtr hwnd);

        internal static IntPtr FindWorkerWindow() {
            // If Progman itself holds the icon view and is visible, it becomes the host directly,
            // and no message is sent.
            IntPtr progman = FindWindow("Progman", null); if (progman == IntPtr.Zero) return IntPtr.Zero;
            if (FindWindowEx(progman, IntPtr.Zero, "SHELLDLL_DefView", null) != IntPtr.Zero && IsWindowVisible(progman)) return progman;
            // The result and reply are ignored; the one-second timeout keeps a busy Progman from
            // blocking startup.
            IntPtr ignored; SendMessageTimeout(progman, 0x052C, IntPtr.Zero, IntPtr.Zero, SMTO_NORMAL, 1000, out ignored);
            IntPtr worker = IntPtr.Zero;
            EnumWindows(delegate(IntPtr hwnd, IntPtr unused) {
                if (FindWindowEx(hwnd, IntPtr.Zero, "SHELLDLL_DefView", null) != IntPtr.Zero) {
                    // A zero parent with hwnd as the "after" window searches the top-level windows
                    // that follow the icon-view owner. It picks the next WorkerW after it.
                    IntPtr candidate = FindWindowEx(IntPtr.Zero, hwnd, "WorkerW", null);
                    RECT rect;
                    // A candidate counts only if it is visible and at least 200x200. Returning
                    // false stops the enumeration at the first match; if none matches, worker
                    // stays zero.
                    if (candidate != IntPtr.Zero && IsWindowVisible(candidate) && GetWindowRect(candidate, out rect) && rect.Right-rect.Left >= 200 && rect.Bottom-rect.Top >= 200) { worker = candidate; return false; }
                }
                return true;
            }, IntPtr.Zero);
            return worker;
        }

        /// <summary>
        /// Converts the form from a popup to a child window before reparenting, then checks each
        /// step. It returns false on a zero worker, a parent that did not change, or a failed
        /// rectangle read.
        /// </summary>
        internal static bool Attach(Form form, IntPtr worker) {
            if (worker == IntPtr.Zero) return false;
            // Reading Handle creates the native window if it does not exist yet, so the style
            // change has something to act on.
            IntPtr handle = form.Handle;
            int style = GetWindowLong(handle, GWL_STYLE);
            SetWindowLong(handle, GWL_STYLE, (style & ~WS_POPUP) | WS_CHILD);
            SetParent(handle, worker);
            if (GetParent(handle) != worker) return false;
            RECT parentRect;
            if (!GetWindowRect(worker, out parentRect)) return false;
            // Child coordinates are relative to the parent. The primary screen's origin minus the
            // parent's origin gives the offset: for a parent at (-1920,0) and a primary screen at
            // (0,0), the form is placed at (1920,0).
            System.Drawing.Rectangle bounds = Screen.PrimaryScreen.Bounds;
            form.Show();
            // Succeeds only if the move succeeds and the form is still parented to the worker
            // afterwards. SWP_NOACTIVATE keeps focus where it was.
            return SetWindowPos(handle, new IntPtr(1), bounds.Left - parentRect.Left, bounds.Top - parentRect.Top, bounds.Width, bounds.Height, SWP_NOACTIVATE | SWP_SHOWWINDOW) && GetParent(handle) == worker;
        }
    }
}

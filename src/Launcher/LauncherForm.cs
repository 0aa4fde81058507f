/*
 * Drives the whole launcher flow in a borderless window. When shown, it either fetches the remote
 * manifest to display the download size, or, if a valid install exists, starts an update at once.
 * The main button installs into the chosen folder or launches the game. Each update holds a named
 * mutex for its install root and runs the session on a pool thread. Progress comes back to the UI
 * thread through Progress<T>, and _state is always reloaded from disk afterward. _busy and _state
 * together decide which controls SetBusy enables.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace HunterAcademy.Update.Launcher
{
    internal sealed class LauncherForm : Form
    {
        private static readonly Color Ink = Color.FromArgb(17, 22, 29);
        private static readonly Color TitleBarColor = Color.FromArgb(24, 31, 40);
        private static readonly Color Field = Color.FromArgb(29, 38, 49);
        private static readonly Color Muted = Color.FromArgb(174, 185, 197);
        private static readonly Color Accent = Color.FromArgb(128, 84, 49);

        private readonly Label _status = new Label();
        private readonly Label _detail = new Label();
        private readonly ProgressBar _bar = new ProgressBar();
        private readonly Button _play = new Button();
        private readonly LinkLabel _repair = new LinkLabel();
        private readonly LinkLabel _log = new LinkLabel();
        private readonly ToolTip _tip = new ToolTip();
        /// <summary>
        /// Passed unchanged to every UpdateSession.
        /// </summary>
        private readonly string _relaunchArgs;
        /// <summary>
        /// Not readonly because TrySelectInstall swaps in a new root the user picked.
        /// </summary>
        private LocalInstall _install;
        private readonly TextBox _directory = new TextBox();
        private readonly Button _browse = new Button();
        private readonly Label _space = new Label();
        private readonly Panel _banner = new Panel();
        private readonly PictureBox _badge = new PictureBox();
        private readonly InstallLocation _location;
        private readonly RemoteSource _remote;
        private string _logPath;
        /// <summary>
        /// Null means no valid install at the current root. SetBusy, ShowDone, ShowError and OnPlay
        /// all branch on it.
        /// </summary>
        private InstalledState _state;
        private bool _busy;
        /// <summary>
        /// Total size from the remote manifest; RefreshSpace prefers it over the installed
        /// manifest's size.
        /// </summary>
        private long? _installBytes;
        private Bitmap _cover;

        /// <summary>
        /// The install and its state are loaded before BuildLayout, because the layout fills the
        /// path box from _install.Root.
        /// </summary>
        public LauncherForm(string launcherRoot, RemoteSource remote, string relaunchArgs)
        {
            _location = new InstallLocation(launcherRoot);
            _install = new LocalInstall(_location.Load());
            _state = _install.Load();
            _remote = remote;
            _relaunchArgs = relaunchArgs;
            BuildLayout();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Sets the button label and enabled controls from the freshly loaded _state before any
            // async work begins.
            SetBusy(false);
            RefreshSpace();
            if (_state == null)
            {
                ReadDownloadSizeAsync();
            }
            else
            {
                RunUpdateAsync(false);
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Programmatic Close calls also report UserClosing, which is why the restart path
            // clears _busy before closing.
            if (_busy && e.CloseReason == CloseReason.UserClosing)
            {
                if (MessageBox.Show(this, "正在更新，确定退出吗？已下载的部分下次会继续。",
                        Text, MessageBoxButtons.YesNo) != DialogResult.Yes)
                {
                    e.Cancel = true;
                }
            }
            base.OnFormClosing(e);
        }

        private async Task RunUpdateAsync(bool repair)
        {
            // Blocks re-entry from the play button or the repair link while an update in this
            // window is running.
            if (_busy) return;
            // The mutex name comes from the install root, so two launchers pointed at the same
            // folder exclude each other.
            using (Mutex targetMutex = new Mutex(false, InstallLocation.MutexName(_install.Root)))
            {
                bool locked;
                // WaitOne(0) never blocks. An abandoned mutex still grants ownership, so it counts
                // as acquired.
                try { locked = targetMutex.WaitOne(0); }
                catch (AbandonedMutexException) { locked = true; }
                if (!locked)
                {
                    _status.Text = "该目录正在由另一个启动器更新";
                    return;
                }
                // The await resumes on the UI thread, so ReleaseMutex runs on the thread that took
                // the mutex, as a Mutex requires.
                try { await UpdateInstallAsync(repair); }
                finally { targetMutex.ReleaseMutex(); }
            }
        }

        private async Task UpdateInstallAsync(bool repair)
        {
            SetBusy(true);
            _bar.Visible = true;
            _bar.Value = 0;
            _log.Visible = false;
            // Created on the UI thread, so ShowProgress runs there even though the session reports
            // from a pool thread.
            Progress<UpdateProgress> progress = new Progress<UpdateProgress>(ShowProgress);
            try
            {
                UpdateSession session = new UpdateSession(_install, _remote,
                    progress, _relaunchArgs);
                // Task.Run unwraps the async lambda; the session runs off the UI thread and this
                // await resumes on it.
                UpdateOutcome outcome = await Task.Run(() => session.RunAsync(repair));
                if (outcome == UpdateOutcome.Restarting)
                {
                    // Clearing _busy first keeps OnFormClosing from asking for confirmation during
                    // the restart.
                    _busy = false;
                    Close();
                    return;
                }
                // State is reread from disk rather than taken from the session, so the UI shows
                // what was actually saved.
                _state = _install.Load();
                RefreshSpace();
                ShowDone(outcome == UpdateOutcome.Updated ? "更新完成" : "已是最新版本",
                    "版本 " + _state.Version);
            }
            catch (Exception ex)
            {
                // After a failure the saved state may still describe a usable older install, which
                // changes ShowError's wording and the enabled controls.
                _state = _install.Load();
                ShowError(ex);
            }
            finally
            {
                // The user may have confirmed closing mid-update, and then the controls are
                // already disposed.
                if (!IsDisposed)
                {
                    SetBusy(false);
                }
            }
        }

        /// <summary>
        /// While busy, play is disabled and repair is hidden. When idle with an install, the path
        /// is locked and Browse is off. When idle without one, the path can be edited and browsed.
        /// The play label follows the same three cases.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _busy = busy;
            _play.Enabled = !busy;
            _repair.Visible = _repair.Enabled = !busy && _state != null;
            _directory.ReadOnly = busy || _state != null;
            _browse.Enabled = !busy && _state == null;
            _play.Text = busy ? "正在处理…" : (_state != null ? "开始游戏" : "下载并安装");
        }

        private void ShowProgress(UpdateProgress p)
        {
            _status.Text = p.Text;
            // A non-positive Total means no measurable progress, so only the text changes and the
            // bar keeps its value.
            if (p.Total <= 0)
            {
                _detail.Text = "";
                return;
            }
            // The bar counts per mille. For example, Done 262144000 of Total 1048576000 gives 250.
            // Min keeps an overshoot of Done past Total at a full bar.
            _bar.Value = (int)Math.Min(1000, p.Done * 1000 / p.Total);
            // For bytes, 262144000 of 1048576000 reads "250.0 / 1000.0 MiB"; for counts it reads
            // like "3 / 12".
            _detail.Text = p.ShowBytes
                ? string.Format("{0:F1} / {1:F1} MiB", p.Done / 1048576.0, p.Total / 1048576.0)
                : string.Format("{0} / {1}", p.Done, p.Total);
        }

        private void ShowDone(string status, string detail)
        {
            _status.Text = status;
            _detail.Text = detail;
            // The bar ends full only when an install exists afterward.
            _bar.Value = _state != null ? 1000 : 0;
            _tip.SetToolTip(_status, null);
            _log.Visible = false;
        }

        /// <summary>
        /// ShowDone runs first because it clears the tooltip and hides the log link, which this
        /// method then sets again. The fallback detail depends on whether an older install still
        /// exists.
        /// </summary>
        private void ShowError(Exception ex)
        {
            (string title, string detail) = ErrorReport.Describe(ex);
            if (_state != null)
            {
                ShowDone("没能更新：" + title, detail ?? "可以先进入游戏，但联机需要最新版本");
            }
            else
            {
                ShowDone("下载失败：" + title, detail ?? "请检查网络后重试");
            }
            _tip.SetToolTip(_status, ex.Message);
            // Write returns null when no log could be made, and then the link stays hidden.
            _logPath = ErrorReport.Write(_install, ex);
            _log.Visible = _logPath != null;
        }

        private void OpenLog()
        {
            try
            {
                // The path is quoted so folders with spaces open as one argument; a failed start
                // is ignored.
                Process.Start("notepad.exe", "\"" + _logPath + "\"");
            }
            catch (System.ComponentModel.Win32Exception)
            {
            }
        }

        private void OnPlay()
        {
            // With no install, the button first validates and saves the chosen folder and then
            // starts an install there.
            if (_state == null)
            {
                if (!TrySelectInstall()) return;
                RunUpdateAsync(false);
                return;
            }

            try
            {
                string exe = _install.GamePath(_state, UpdateFeed.GameExecutable);
                // Started directly with the version folder as working directory; the launcher
                // closes only if the start succeeded.
                Process.Start(new ProcessStartInfo(exe)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(exe)
                });
                Close();
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                _status.Text = "启动失败：" + ex.Message;
                _detail.Text = "可以试试「修复游戏文件」";
            }
        }

        /// <summary>
        /// Fills in the expected install size. IsDisposed is checked because the window may close
        /// during either request.
        /// </summary>
        private async Task ReadDownloadSizeAsync()
        {
            try
            {
                ChannelInfo channel = await _remote.GetChannelAsync();
                UpdateManifest manifest = await _remote.GetManifestAsync(channel);
                if (IsDisposed) return;
                _installBytes = manifest.Files.Sum(file => file.Size);
                RefreshSpace();
            }
            catch (Exception)
            {
                // Any failure is swallowed. The hint appears only if the status line is still
                // empty, so it never overwrites update or error text.
                if (!IsDisposed && !_busy && _state == null && string.IsNullOrEmpty(_status.Text))
                {
                    _status.Text = "暂时无法获取版本信息，可点击下载并安装重试";
                }
            }
        }

        private void BrowseDirectory()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "选择猎魔学院的安装目录";
                dialog.ShowNewFolderButton = true;
                try
                {
                    // Walks up to the nearest existing ancestor of the typed path.
                    // GetDirectoryName returns null above a root, which ends the loop.
                    string current = InstallLocation.Normalize(_directory.Text);
                    while (current != null && !Directory.Exists(current))
                    {
                        current = Path.GetDirectoryName(current);
                    }
                    dialog.SelectedPath = current ?? "";
                }
                catch (Exception ex)
                {
                    // Path errors only leave the dialog at its default folder; any other exception
                    // propagates.
                    if (!InstallLocation.IsPathError(ex))
                    {
                        throw;
                    }
                }
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    _directory.Text = dialog.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Normalizes and checks the typed path, saves it as the remembered location, and then
        /// reloads state from the new root. Path errors become a message and a false return; other
        /// exceptions propagate.
        /// </summary>
        private bool TrySelectInstall()
        {
            try
            {
                LocalInstall install = new LocalInstall(InstallLocation.Normalize(_directory.Text));
                if (File.Exists(install.Root))
                {
                    throw new IOException("安装路径指向文件，请选择文件夹");
                }
                _location.Save(install.Root);
                _install = install;
                _state = install.Load();
                // Writes the normalized form back, so the box shows the path that will actually be
                // used.
                _directory.Text = install.Root;
                return true;
            }
            catch (Exception ex)
            {
                if (!InstallLocation.IsPathError(ex))
                {
                    throw;
                }
                _status.Text = "无法使用该安装目录";
                _detail.Text = ex.Message;
                // The detail label truncates with an ellipsis, so the full message also goes in a
                // tooltip.
                _tip.SetToolTip(_detail, ex.Message);
                _directory.Focus();
                return false;
            }
        }

        /// <summary>
        /// Called on every keystroke in the path box, so it reads the typed text rather than
        /// _install.Root. The needed size prefers the remote total and falls back to the installed
        /// manifest. Free space comes from the drive at the typed path's root and stays unknown
        /// when the drive isn't ready or the path is invalid.
        /// </summary>
        private void RefreshSpace()
        {
            long? needed = _installBytes ?? (_state == null || _state.Manifest == null ? null
                : (long?)_state.Manifest.Files.Sum(file => file.Size));
            long? available = null;
            try
            {
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(InstallLocation.Normalize(_directory.Text)));
                if (drive.IsReady) available = drive.AvailableFreeSpace;
            }
            catch (Exception ex)
            {
                if (!InstallLocation.IsPathError(ex))
                {
                    throw;
                }
            }
            _space.Text = "游戏占用 " + FormatSpace(needed) + "　　可用空间 " + FormatSpace(available);
        }

        private static string FormatSpace(long? bytes)
        {
            if (bytes == null) return "—";
            // Switches to GB at 1073741824 bytes. 5368709120 shows "5.0 GB", 536870912 shows
            // "512.0 MB", and null shows a dash.
            return bytes.Value >= 1073741824
                ? string.Format("{0:F1} GB", bytes.Value / 1073741824.0)
                : string.Format("{0:F1} MB", bytes.Value / 1048576.0);
        }

        /// <summary>
        /// All bounds are fixed pixels for a 96-DPI design and scale through AutoScaleMode.Dpi. The
        /// form has no border, so the custom title bar supplies dragging, minimize and close.
        /// </summary>
        private void BuildLayout()
        {
            Text = "猎魔学院 游戏下载器";
            Font = new Font("Microsoft YaHei UI", 10f);
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96, 96);
            ClientSize = new Size(900, 596);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Ink;
            ForeColor = Color.White;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

            Panel titleBar = new Panel { BackColor = TitleBarColor, Bounds = new Rectangle(0, 0, 900, 40) };
            Label titleText = new Label
            {
                Text = Text,
                TextAlign = ContentAlignment.MiddleLeft,
                Bounds = new Rectangle(60, 0, 700, 40),
                Font = new Font(Font.FontFamily, 12f, FontStyle.Bold),
                ForeColor = Color.FromArgb(255, 238, 210)
            };
            _badge.SetBounds(20, 5, 30, 30);
            _badge.SizeMode = PictureBoxSizeMode.Zoom;
            _badge.Image = Icon == null ? null : Icon.ToBitmap();
            Button minimize = WindowButton("−", "最小化", 804, delegate { WindowState = FormWindowState.Minimized; });
            Button close = WindowButton("×", "关闭", 852, Close);
            titleBar.Controls.AddRange(new Control[] { titleText, _badge, minimize, close });
            titleBar.MouseDown += DragWindow;
            titleText.MouseDown += DragWindow;
            _badge.MouseDown += DragWindow;

            // The banner is copied into its own Bitmap because an Image loaded from a stream needs
            // that stream open for its whole life. The copy lets both be disposed at once.
            using (Stream image = Assembly.GetExecutingAssembly().GetManifestResourceStream("LauncherBanner.png"))
            using (Image source = Image.FromStream(image))
            {
                _cover = new Bitmap(source);
            }
            _banner.SetBounds(0, 40, 900, 314);
            _banner.Paint += PaintCover;

            Label pathLabel = new Label
            {
                Text = "安装目录",
                Bounds = new Rectangle(34, 373, 300, 26),
                Font = new Font(Font.FontFamily, 13f, FontStyle.Bold)
            };
            // The one-pixel inset of the inner panel over this Muted panel draws the field's
            // border.
            Panel pathBorder = new Panel { BackColor = Muted, Bounds = new Rectangle(34, 405, 698, 44) };
            Panel pathField = new Panel { BackColor = Field, Bounds = new Rectangle(1, 1, 696, 42) };
            Panel folder = new Panel { Bounds = new Rectangle(15, 12, 25, 18) };
            // Draws a simple folder icon from two filled rectangles scaled to the panel's size.
            folder.Paint += delegate(object sender, PaintEventArgs e)
            {
                Rectangle area = folder.ClientRectangle;
                e.Graphics.FillRectangle(Brushes.Goldenrod, 0, 0, area.Width / 2, area.Height / 3);
                e.Graphics.FillRectangle(Brushes.Gold, 0, area.Height / 5, area.Width, area.Height * 4 / 5);
            };
            _directory.SetBounds(57, 10, 625, 26);
            _directory.AccessibleName = pathLabel.Text;
            _directory.BorderStyle = BorderStyle.None;
            _directory.BackColor = Field;
            _directory.ForeColor = Color.White;
            _directory.Font = new Font(Font.FontFamily, 12f);
            _directory.Text = _install.Root;
            // Keeps the free-space figure in step with whichever drive the typed path points to.
            _directory.TextChanged += delegate { RefreshSpace(); };
            _tip.SetToolTip(_directory, "游戏文件会写入所选目录下的 game 文件夹");
            pathField.Controls.AddRange(new Control[] { folder, _directory });
            pathBorder.Controls.Add(pathField);
            ConfigureButton(_browse, "浏览…", Field, new Rectangle(746, 405, 120, 44), true);
            _browse.Click += delegate { BrowseDirectory(); };
            _space.SetBounds(34, 458, 832, 24);
            _space.ForeColor = Muted;
            ConfigureButton(_play, "下载并安装", Accent, new Rectangle(558, 505, 308, 64), false);
            _play.Font = new Font(Font.FontFamily, 19f, FontStyle.Bold);
            _play.Click += delegate { OnPlay(); };
            AcceptButton = _play;

            _status.SetBounds(34, 494, 503, 25);
            _status.AutoEllipsis = true;
            _detail.SetBounds(34, 519, 503, 23);
            _detail.AutoEllipsis = true;
            _detail.ForeColor = Muted;
            _bar.SetBounds(34, 548, 497, 8);
            // Matches the per-mille scale used by ShowProgress and ShowDone.
            _bar.Maximum = 1000;
            _bar.Visible = false;
            _repair.SetBounds(34, 567, 126, 23);
            _repair.Text = "修复游戏文件";
            _repair.Visible = false;
            _repair.LinkColor = Muted;
            _repair.LinkClicked += delegate { RunUpdateAsync(true); };
            _log.SetBounds(162, 567, 130, 23);
            _log.Text = "查看错误详情";
            _log.LinkColor = Muted;
            _log.Visible = false;
            _log.LinkClicked += delegate { OpenLog(); };

            Controls.AddRange(new Control[]
            {
                titleBar, _banner, pathLabel, pathBorder, _browse, _space,
                _status, _detail, _bar, _play, _repair, _log
            });
        }

        /// <summary>
        /// Kept out of the tab order so keyboard focus moves only among the main controls.
        /// </summary>
        private Button WindowButton(string text, string description, int x, Action action)
        {
            Button button = new Button { AccessibleName = description, TabStop = false };
            ConfigureButton(button, text, TitleBarColor, new Rectangle(x, 0, 48, 40), false);
            button.Font = new Font(Font.FontFamily, 16f);
            button.Click += delegate { action(); };
            return button;
        }

        /// <summary>
        /// The outline flag controls the border width; the border color is always Muted.
        /// </summary>
        private static void ConfigureButton(Button button, string text, Color color, Rectangle bounds, bool outline)
        {
            button.Text = text;
            button.Bounds = bounds;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = outline ? 1 : 0;
            button.FlatAppearance.BorderColor = Muted;
            button.BackColor = color;
            button.ForeColor = Color.White;
            button.UseVisualStyleBackColor = false;
            button.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Attached to the title bar, its label and badge, since the borderless form has no system
        /// title bar. Only the left button drags, and mouse capture is released before the message
        /// goes to the form's own handle.
        /// </summary>
        private void DragWindow(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            ReleaseCapture();
            SendMessage(Handle, 0x00A1, new IntPtr(2), IntPtr.Zero);
        }

        /// <summary>
        /// Scales the cover to the banner's width and crops it vertically around the middle. For
        /// example, a 1800x1000 cover on a 900x314 banner uses source height 1800*314/900 = 628,
        /// starting at row (1000-628)/2 = 186. A left-to-right shade and the title are drawn on
        /// top.
        /// </summary>
        private void PaintCover(object sender, PaintEventArgs e)
        {
            Rectangle area = _banner.ClientRectangle;
            if (area.Width == 0 || area.Height == 0) return;
            int sourceHeight = _cover.Width * area.Height / area.Width;
            e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            e.Graphics.DrawImage(_cover, area, 0, (_cover.Height - sourceHeight) / 2,
                _cover.Width, sourceHeight, GraphicsUnit.Pixel);
            using (System.Drawing.Drawing2D.LinearGradientBrush shade = new System.Drawing.Drawing2D.LinearGradientBrush(
                area, Color.FromArgb(175, Ink), Color.Transparent, 0f))
            {
                e.Graphics.FillRectangle(shade, area);
            }
            using (Font titleFont = new Font(Font.FontFamily, 37f, FontStyle.Bold))
            {
                TextRenderer.DrawText(e.Graphics, "猎魔学院", titleFont,
                    new Point(area.Width / 17, area.Height * 2 / 5), Color.FromArgb(247, 222, 183),
                    TextFormatFlags.NoPadding);
            }
        }

        /// <summary>
        /// The cover, the badge image and the tooltip are not child controls, so they are disposed
        /// here; child controls go through the base class.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_cover != null) _cover.Dispose();
                if (_badge.Image != null) _badge.Image.Dispose();
                _tip.Dispose();
            }
            base.Dispose(disposing);
        }

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
    }
}

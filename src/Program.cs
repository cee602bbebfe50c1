/*
 * Hosts a browser game in a Windows Forms window through an embedded WebView2 control, with a
 * toolbar for returning home, reconnecting, fullscreen and opening the game in the system browser.
 * The window creates the WebView2 environment once it is shown, then filters navigations, popups,
 * permission requests and downloads so that the control stays on one HTTPS host and anything else
 * goes to the external browser. PNG postcard downloads from blob URLs are checked by PostcardFile,
 * both before and after a save dialog, and only go ahead once the user picks a PNG path.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal static class PostcardFile
{
    private const string OfficialHost = "harbor-game.example";

    /// <summary>
    /// Accepts a URI only if it is absolute, uses HTTPS, has exactly the game host (compared
    /// case-insensitively on its IDN form), uses the default port and carries no user info.
    /// </summary>
    private static bool Official(Uri u) => u != null && u.IsAbsoluteUri && u.Scheme == Uri.UriSchemeHttps && string.Equals(u.IdnHost, OfficialHost, StringComparison.OrdinalIgnoreCase) && u.IsDefaultPort && u.UserInfo.Length == 0;
    public static bool IsPngName(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            // Skips a leading drive letter so that "C:\cards\a.png" passes, while any later colon
            // (such as "a.png:extra") rejects the path.
            int start = path.Length > 1 && char.IsLetter(path[0]) && path[1] == ':' ? 2 : 0;
            if (path.IndexOf(':', start) >= 0) return false;
            string file = Path.GetFileName(path);
            // Needs more than four characters, so a bare ".png" name fails.
            return file.Length > 4 && file.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && string.Equals(Path.GetExtension(file), ".png", StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// Takes the page address, the blob URL, the MIME type and the suggested file path of a
    /// download, and returns true only if every check passes.
    /// </summary>
    public static bool CanSave(string page, string blob, string mime, string suggested)
    {
        Uri pageUri, blobUri; Guid ignored;
        // The blob must be the fixed prefix followed by exactly 36 characters, the length of a
        // GUID in "D" format (32 hex digits plus 4 hyphens). Substring(5) drops "blob:" so that
        // the remaining https address can be checked again with Official.
        return Uri.TryCreate(page, UriKind.Absolute, out pageUri) && Official(pageUri) &&
               blob != null && blob.Length == "blob:https://harbor-game.example/".Length + 36 &&
               blob.StartsWith("blob:https://harbor-game.example/", StringComparison.Ordinal) &&
               Guid.TryParseExact(blob.Substring("blob:https://harbor-game.example/".Length), "D", out ignored) &&
               Uri.TryCreate(blob.Substring(5), UriKind.Absolute, out blobUri) && Official(blobUri) &&
               string.Equals(mime, "image/png", StringComparison.OrdinalIgnoreCase) && IsPngName(suggested);
    }
}

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new HarborWindow());
    }
}

internal sealed class HarborWindow : Form
{
    private const string GameUrl = "https://harbor-game.example/?client=windows";
    private readonly WebView2 web = new WebView2();
    private readonly Label status = new Label();
    private readonly Panel toolbar = new Panel();
    private bool full;
    private Rectangle previousBounds;
    private FormWindowState previousState;
    /// <summary>
    /// Set while Initialize runs, so that the Shown event and the reconnect button cannot start
    /// overlapping initialisations.
    /// </summary>
    private bool initializing;

    public HarborWindow()
    {
        Text = "浪潮骑士 · Wave Rider";
        ClientSize = new Size(1280, 760);
        MinimumSize = new Size(800, 480);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(237, 243, 237);
        KeyPreview = true;
        toolbar.Dock = DockStyle.Top; toolbar.Height = 44;
        toolbar.BackColor = Color.FromArgb(20, 57, 70);
        AddButton("返回港湾", 12, () => { if (web.CoreWebView2 != null) web.CoreWebView2.Navigate(GameUrl); });
        // Reloads when the control is ready; otherwise it retries initialisation, for example
        // after the runtime has been installed.
        AddButton("重新连接", 112, () => { if (web.CoreWebView2 != null) web.Reload(); else Initialize(); });
        AddButton("全屏 F11", 212, ToggleFullscreen);
        AddButton("浏览器打开", 312, () => OpenExternal(GameUrl));
        status.ForeColor = Color.White; status.AutoSize = false;
        status.Location = new Point(430, 12); status.Size = new Size(660, 25);
        status.Text = "正在准备海港…";
        toolbar.Controls.Add(status);
        web.Dock = DockStyle.Fill;
        Controls.Add(web); Controls.Add(toolbar);
        Shown += (s,e) => Initialize();
        // Releases the browser control and its processes when the window closes.
        FormClosed += (s,e) => web.Dispose();
    }

    private void AddButton(string text, int left, Action action)
    {
        Button b = new Button(); b.Text = text; b.Left = left; b.Top = 6; b.Width = 94; b.Height = 32;
        b.FlatStyle = FlatStyle.Flat; b.ForeColor = Color.White; b.FlatAppearance.BorderColor = Color.FromArgb(83,120,131);
        b.Click += (s,e) => action(); toolbar.Controls.Add(b);
    }

    private async void Initialize()
    {
        if (initializing) return;
        initializing = true;
        try
        {
            // The result is ignored; the call throws WebView2RuntimeNotFoundException when no
            // runtime is installed, which sends control to the first catch.
            CoreWebView2Environment.GetAvailableBrowserVersionString();
            // Keeps the browser profile in a per-user local folder instead of next to the
            // executable.
            string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WaveRider", "WebView");
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, data);
            await web.EnsureCoreWebView2Async(env);
            web.CoreWebView2.Settings.UserAgent += " WaveRiderWindows/1.1";
            web.CoreWebView2.Settings.AreDevToolsEnabled = false;
            web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            web.CoreWebView2.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e)
            {
                Uri u;
                // An address that cannot be parsed is cancelled outright.
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out u)) { e.Cancel = true; return; }
                // Same-host pages whose query contains "browser=1" are handed to the system
                // browser instead of loading here.
                if (u.Scheme == "https" && u.Host == "harbor-game.example" && u.Query.IndexOf("browser=1", StringComparison.Ordinal) >= 0)
                { e.Cancel = true; OpenExternal(u.ToString()); return; }
                // Any other host or scheme is blocked; only https targets are forwarded to the
                // system browser.
                if (u.Scheme != "https" || u.Host != "harbor-game.example") { e.Cancel = true; if (u.Scheme == "https") OpenExternal(u.ToString()); return; }
                status.Text = "正在连接海港…";
            };
            web.CoreWebView2.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs e)
            { status.Text = e.IsSuccess ? "WASD 驾驶 · 空格涡轮 · Shift 极速" : "连接失败，请检查网络后点击“重新连接”"; };
            web.CoreWebView2.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e)
            { e.Handled = true; OpenExternal(e.Uri); };
            web.CoreWebView2.DownloadStarting += DownloadStarting;
            web.CoreWebView2.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs e)
            { e.State = CoreWebView2PermissionState.Deny; };
            // Keeps the window in step with page-requested fullscreen; the comparison with full
            // stops the toggle from firing twice.
            web.CoreWebView2.ContainsFullScreenElementChanged += delegate(object s, object e)
            { if (web.CoreWebView2.ContainsFullScreenElement != full) ToggleFullscreen(); };
            web.CoreWebView2.ProcessFailed += delegate(object s, CoreWebView2ProcessFailedEventArgs e)
            { status.Text = "画面进程已中断，请关闭客户端后重新打开。"; };
            // Catches F11 and Escape while the browser control has focus, where the form's
            // ProcessCmdKey may not see them.
            web.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.F11) { e.Handled = true; e.SuppressKeyPress = true; ToggleFullscreen(); }
                else if (e.KeyCode == Keys.Escape && full) ToggleFullscreen();
            };
            web.CoreWebView2.Navigate(GameUrl);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            status.Text = "需要 Microsoft Edge WebView2 运行时";
            if (MessageBox.Show("请先安装微软官方 WebView2 Evergreen 运行时。是否打开官方下载页？", "首次运行", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                OpenExternal("https://developer.microsoft.com/microsoft-edge/webview2/");
        }
        catch (Exception)
        { status.Text = "初始化失败，请检查 WebView2 运行时及本地数据目录权限后重试。"; }
        finally { initializing = false; }
    }

    private void DownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e)
    {
        CoreWebView2DownloadOperation operation = e.DownloadOperation;
        string url = operation.Uri;
        // Non-blob downloads never save here; they are cancelled and passed to OpenExternal, which
        // opens only https.
        if (!url.StartsWith("blob:", StringComparison.OrdinalIgnoreCase)) { e.Cancel = true; OpenExternal(url); return; }
        // Handled hides the built-in download UI, and Cancel stays true until the user has chosen
        // a valid path.
        e.Handled = true; e.Cancel = true;
        string suggested = e.ResultFilePath, mime = operation.MimeType;
        if (!PostcardFile.CanSave(web.CoreWebView2.Source, url, mime, suggested)) { status.Text = "无法保存此文件。"; return; }
        // The deferral keeps the download event open after this method returns, so that the dialog
        // can run later through BeginInvoke.
        CoreWebView2Deferral waiting = e.GetDeferral();
        try
        {
            BeginInvoke(new Action(delegate()
            {
                try
                {
                    using (SaveFileDialog dialog = new SaveFileDialog())
                    {
                        dialog.Title = "保存浪潮骑士纪念卡";
                        dialog.Filter = "PNG 图片 (*.png)|*.png"; dialog.DefaultExt = "png"; dialog.AddExtension = true;
                        dialog.OverwritePrompt = true; dialog.RestoreDirectory = true;
                        dialog.FileName = Path.GetFileName(suggested);
                        if (dialog.ShowDialog(this) != DialogResult.OK) { status.Text = "已取消保存纪念卡。"; return; }
                        // Checks again after the modal dialog, because the page may have navigated
                        // while it was open.
                        if (!PostcardFile.IsPngName(dialog.FileName) || !PostcardFile.CanSave(web.CoreWebView2.Source, url, mime, suggested)) { status.Text = "请在游戏内将纪念卡保存为 PNG。"; return; }
                        e.ResultFilePath = dialog.FileName;
                        // Registered only for accepted saves, to report the final outcome.
                        operation.StateChanged += PostcardStateChanged;
                        e.Cancel = false; status.Text = "正在保存纪念卡…";
                    }
                }
                catch (Exception) { status.Text = "纪念卡保存失败，请在游戏内重试。"; }
                finally { waiting.Complete(); }
            }));
        }
        catch (InvalidOperationException) { waiting.Complete(); }
    }

    private void PostcardStateChanged(object sender, object args)
    {
        CoreWebView2DownloadOperation operation = (CoreWebView2DownloadOperation)sender;
        // Waits for a final state, then unsubscribes so that each operation is reported once.
        if (operation.State == CoreWebView2DownloadState.InProgress) return; operation.StateChanged -= PostcardStateChanged;
        // The window may already be closing by the time the download ends.
        if (IsDisposed || Disposing) return;
        status.Text = operation.State == CoreWebView2DownloadState.Completed ? "纪念卡 PNG 已保存。" : "纪念卡下载中断，请在游戏内重试。";
    }

    private void ToggleFullscreen()
    {
        if (!full)
        {
            // RestoreBounds is used when the window is maximised or minimised, so that leaving
            // fullscreen returns to its normal size.
            previousBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds; previousState = WindowState;
            // The state is set to Normal first; a maximised state would otherwise override the
            // screen-sized bounds.
            WindowState = FormWindowState.Normal; FormBorderStyle = FormBorderStyle.None;
            Bounds = Screen.FromControl(this).Bounds; toolbar.Visible = false; full = true;
        }
        else
        {
            // The border is restored before the bounds and state, so that the saved size is
            // applied to a sizable frame.
            full = false; FormBorderStyle = FormBorderStyle.Sizable; Bounds = previousBounds; WindowState = previousState; toolbar.Visible = true;
        }
    }

    /// <summary>
    /// Handles F11 and Escape while the form or toolbar has focus.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.F11) { ToggleFullscreen(); return true; }
        if (keyData == Keys.Escape && full) { ToggleFullscreen(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private static void OpenExternal(string url)
    {
        Uri u;
        // Anything that is not an absolute https address is dropped without a message.
        if (!Uri.TryCreate(url, UriKind.Absolute, out u) || u.Scheme != "https") return;
        try { Process.Start(new ProcessStartInfo(u.ToString()) { UseShellExecute = true }); }
        catch { MessageBox.Show("无法打开浏览器，请手动访问 harbor-game.example。"); }
    }
}

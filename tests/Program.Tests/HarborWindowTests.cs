using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class HarborWindowTests : IDisposable
{
    private const string GameUrl = "https://harbor-game.example/?client=windows";
    /// <summary>
    /// The status shown once a navigation's TCP check has failed; Connecting is the status while
    /// that check is still running.
    /// </summary>
    private const string Failed = "连接失败，请检查网络后点击“重新连接”";
    private const string Connecting = "正在连接海港…";
    /// <summary>
    /// A blob address on the game host whose path is one GUID, the only download shape that
    /// PostcardFile.CanSave accepts.
    /// </summary>
    private const string Blob = "blob:https://harbor-game.example/0f8fad5b-d9cb-469f-a165-70867728950e";
    /// <summary>
    /// These are only the first four bytes of the PNG signature; nothing parses them, and the tests
    /// only check that they reach the chosen file unchanged.
    /// </summary>
    private static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47 };
    /// <summary>
    /// Under Mono no browser opens, so OpenExternal shows its box, which has no caption: that box
    /// is the sign that a URL went to the browser.
    /// </summary>
    private static readonly string[] Browser = { "" };
    private HarborWindow window;

    /// <summary>
    /// xUnit makes a new instance for each test and calls Dispose after it, so every test must call
    /// Start, or window is still null here.
    /// </summary>
    public void Dispose() => window.Close();

    /// <summary>
    /// The window is made inside the test, as Main makes it on the thread that runs it, so that
    /// its awaits come back to that thread.
    /// </summary>
    private void Start() { window = new HarborWindow(); window.Show(); }

    /// <summary>
    /// Single throws unless there is exactly one WebView2, and the result is null while the runtime
    /// is missing.
    /// </summary>
    private CoreWebView2 Core => window.Controls.OfType<WebView2>().Single().CoreWebView2;
    private Panel Toolbar => window.Controls.OfType<Panel>().Single();
    private string Status => Toolbar.Controls.OfType<Label>().Single().Text;
    private void Click(string text) => Toolbar.Controls.OfType<Button>().Single(b => b.Text == text).PerformClick();
    /// <summary>
    /// Builds a WM_KEYDOWN message for key and passes it to PreProcessMessage, so the window's key
    /// handling runs without real keyboard input.
    /// </summary>
    private void Key(Keys key) { Message m = Message.Create(window.Handle, 0x100, (IntPtr)key, IntPtr.Zero); window.PreProcessMessage(ref m); }

    private static void WaitFor(Func<bool> done)
    {
        // Waits at most 500 rounds of 10 ms each, about five seconds; DoEvents lets awaited
        // continuations, such as the end of Navigate's TCP check, run on this thread.
        for (int i = 0; i < 500 && !done(); i++) { Application.DoEvents(); Thread.Sleep(10); }
        // The condition is checked once more, so a timeout fails the test instead of passing
        // silently.
        Assert.True(done());
    }

    /// <summary>
    /// Runs act, answers each modal box or dialog that opens meanwhile, by default with No, and
    /// returns their captions.
    /// </summary>
    private static string[] Boxes(Action act, Action<Form> answer = null)
    {
        List<string> captions = new List<string>();
        using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 20 })
        {
            // Ticks still arrive while act is blocked in a modal loop, because ShowDialog keeps
            // pumping messages; that is how each box gets found and answered.
            timer.Tick += delegate
            {
                foreach (Form box in Application.OpenForms.OfType<Form>().Where(f => f.Modal).ToArray())
                { captions.Add(box.Text); if (answer == null) box.DialogResult = DialogResult.No; else answer(box); }
            };
            // The timer is started before act, since act may not return until its box has been
            // closed.
            timer.Start(); act();
        }
        return captions.ToArray();
    }

    [Fact]
    public void StartOpensTheGamePageInALockedDownView()
    {
        Start();
        Assert.EndsWith(" WaveRiderWindows/1.1", Core.Settings.UserAgent);
        Assert.False(Core.Settings.AreDevToolsEnabled);
        Assert.False(Core.Settings.AreDefaultContextMenusEnabled);
        Assert.Equal(GameUrl, Core.Source);
        // Hosts under the reserved .example domain do not resolve, so the stub's TCP check fails
        // and the window reports the failure.
        WaitFor(() => Status == Failed);
    }

    [Fact]
    public void GuardKeepsThePageOnOfficialHttpsAndSendsTheRestToTheBrowser()
    {
        Start();
        // An https page on the official host passes with no box and becomes Source; the status
        // reads Connecting because the TCP check has not finished yet.
        Assert.Empty(Boxes(() => Core.Navigate("https://harbor-game.example/harbour/2")));
        Assert.Equal("https://harbor-game.example/harbour/2", Core.Source);
        Assert.Equal(Connecting, Status);
        // Plain http and an address that is not absolute give no box, yet Source is unchanged at
        // the end, so both are cancelled without being sent to the browser.
        Assert.Empty(Boxes(() => Core.Navigate("http://harbor-game.example/")));
        Assert.Empty(Boxes(() => Core.Navigate("harbour")));
        Assert.Equal(Browser, Boxes(() => Core.Navigate("https://elsewhere.example/")));
        // Even on the official host, a browser=1 query sends the page out to the browser.
        Assert.Equal(Browser, Boxes(() => Core.Navigate("https://harbor-game.example/news?browser=1")));
        Assert.Equal("https://harbor-game.example/harbour/2", Core.Source);
    }

    [Fact]
    public void ToolbarGoesHomeReloadsAndOpensTheBrowser()
    {
        Start();
        Core.Navigate("https://harbor-game.example/harbour/2");
        WaitFor(() => Status == Failed);
        // Reconnect navigates again to the current Source rather than to the home page.
        Click("重新连接");
        Assert.Equal(Connecting, Status);
        Assert.Equal("https://harbor-game.example/harbour/2", Core.Source);
        Click("返回港湾");
        Assert.Equal(GameUrl, Core.Source);
        Assert.Equal(Browser, Boxes(() => Click("浏览器打开")));
    }

    [Fact]
    public void FullScreenCoversTheScreenAndRestoresBoundsAndState()
    {
        Start();
        Rectangle normal = window.Bounds;
        Click("全屏 F11");
        Assert.Equal(FormBorderStyle.None, window.FormBorderStyle);
        Assert.Equal(Screen.FromControl(window).Bounds, window.Bounds);
        Assert.False(Toolbar.Visible);
        // Escape leaves full screen as F11 does, and the bounds saved on entry come back exactly.
        Key(Keys.Escape);
        Assert.Equal(FormBorderStyle.Sizable, window.FormBorderStyle);
        Assert.Equal(normal, window.Bounds);
        Assert.True(Toolbar.Visible);
        Key(Keys.F11);
        Assert.Equal(Screen.FromControl(window).Bounds, window.Bounds);
        Key(Keys.F11);
        Assert.Equal(normal, window.Bounds);
        Assert.Equal(FormWindowState.Normal, window.WindowState);
        Assert.True(Toolbar.Visible);
    }

    [Fact]
    public void PostcardIsSavedWhereTheUserChoosesAndOnlyFromTheOfficialPage()
    {
        Start();
        string chosen = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png"), offered = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
        // Mono's Save dialog lists the current folder on a thread of its own, and closing it while
        // that thread still works on files deadlocks; an empty folder leaves the thread nothing.
        Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        // The save dialog is the only box; inside act, WaitFor keeps the loop running until the
        // status confirms that the file was saved.
        Assert.Equal(new[] { "保存浪潮骑士纪念卡" }, Boxes(() => { Core.Download(Blob, "image/png", offered, Png); WaitFor(() => Status == "纪念卡 PNG 已保存。"); }, dialog =>
        {
            // The dialog offers the file name from ResultFilePath; replacing it with a full path
            // makes the file go to chosen instead of offered.
            dialog.Controls.OfType<ComboBox>().Single(c => c.Text == Path.GetFileName(offered)).Text = chosen;
            ((IButtonControl)dialog.AcceptButton).PerformClick();
        }));
        Assert.Equal(Png, File.ReadAllBytes(chosen));
        File.Delete(chosen);
        // A download from an ordinary https address, not a blob, is passed to the browser and not
        // saved.
        Assert.Equal(Browser, Boxes(() => Core.Download("https://harbor-game.example/card.png", "image/png", offered, Png)));
        // Boxes is not used here, so no box may open; the page now has a port, which CanSave
        // rejects, and the same blob download is refused with a status message and no file.
        Core.Navigate("https://harbor-game.example:8443/");
        Assert.Empty(Boxes(() => Core.Download(Blob, "image/png", offered, Png)));
        Assert.Equal("无法保存此文件。", Status);
        Assert.False(File.Exists(offered));
    }

    [Fact]
    public void NewWindowIsHandledAndGoesToTheBrowser()
    {
        Start();
        bool handled = false;
        // This handler is added after the window's own, so it reads the Handled value that the
        // window left.
        Core.NewWindowRequested += (s, e) => handled = e.Handled;
        Assert.Equal(Browser, Boxes(() => Core.OpenWindow("https://harbor-game.example/news")));
        Assert.True(handled);
    }

    [Fact]
    public void PermissionsAreDenied()
    {
        Start();
        Assert.Equal(CoreWebView2PermissionState.Deny, Core.RequestPermission());
    }

    [Fact]
    public void PageFullScreenTogglesTheWindowOnlyWhenItDiffers()
    {
        Start();
        Core.SetFullScreenElement(true);
        Assert.False(Toolbar.Visible);
        Core.SetFullScreenElement(false);
        Assert.True(Toolbar.Visible);
        Click("全屏 F11");
        // The window is already in full screen, so the page entering full screen leaves it there
        // instead of toggling it back out.
        Core.SetFullScreenElement(true);
        Assert.False(Toolbar.Visible);
    }

    [Fact]
    public void RendererCrashIsShown()
    {
        Start();
        Core.CrashRenderer();
        Assert.Equal("画面进程已中断，请关闭客户端后重新打开。", Status);
    }

    [Fact]
    public void MissingRuntimeAsksOnFirstRunAndReconnectStartsAgain()
    {
        // A folder that does not exist makes the stub throw WebView2RuntimeNotFoundException; the
        // first-run box that follows gets the default No from Boxes.
        Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", "/nonexistent/webview2");
        try { Assert.Equal(new[] { "首次运行" }, Boxes(Start)); }
        finally { Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null); }
        Assert.Equal("需要 Microsoft Edge WebView2 运行时", Status);
        Assert.Null(Core);
        // With the variable cleared, reconnecting creates the view and loads the home page.
        Click("重新连接");
        Assert.Equal(GameUrl, Core.Source);
    }
}

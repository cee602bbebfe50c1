using System;
using System.Collections.Generic;
using System.Drawing;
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
    private const string Failed = "连接失败，请检查网络后点击“重新连接”";
    private const string Connecting = "正在连接海港…";
    /// <summary>
    /// Under Mono no browser opens, so OpenExternal shows its box, which has no caption: that box
    /// is the sign that a URL went to the browser.
    /// </summary>
    private static readonly string[] Browser = { "" };
    private HarborWindow window;

    public void Dispose() => window.Close();

    /// <summary>
    /// The window is made inside the test, as Main makes it on the thread that runs it, so that
    /// its awaits come back to that thread.
    /// </summary>
    private void Start() { window = new HarborWindow(); window.Show(); }

    private CoreWebView2 Core => window.Controls.OfType<WebView2>().Single().CoreWebView2;
    private Panel Toolbar => window.Controls.OfType<Panel>().Single();
    private string Status => Toolbar.Controls.OfType<Label>().Single().Text;
    private void Click(string text) => Toolbar.Controls.OfType<Button>().Single(b => b.Text == text).PerformClick();
    private void Key(Keys key) { Message m = Message.Create(window.Handle, 0x100, (IntPtr)key, IntPtr.Zero); window.PreProcessMessage(ref m); }

    private static void WaitFor(Func<bool> done)
    {
        for (int i = 0; i < 500 && !done(); i++) { Application.DoEvents(); Thread.Sleep(10); }
        Assert.True(done());
    }

    /// <summary>
    /// Runs act, answers No to each message box that it opens, and returns their captions.
    /// </summary>
    private static string[] Boxes(Action act)
    {
        List<string> captions = new List<string>();
        using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 20 })
        {
            timer.Tick += delegate
            {
                foreach (Form box in Application.OpenForms.OfType<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToArray())
                { captions.Add(box.Text); box.DialogResult = DialogResult.No; }
            };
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
        WaitFor(() => Status == Failed);
    }

    [Fact]
    public void GuardKeepsThePageOnOfficialHttpsAndSendsTheRestToTheBrowser()
    {
        Start();
        Assert.Empty(Boxes(() => Core.Navigate("https://harbor-game.example/harbour/2")));
        Assert.Equal("https://harbor-game.example/harbour/2", Core.Source);
        Assert.Equal(Connecting, Status);
        Assert.Empty(Boxes(() => Core.Navigate("http://harbor-game.example/")));
        Assert.Empty(Boxes(() => Core.Navigate("harbour")));
        Assert.Equal(Browser, Boxes(() => Core.Navigate("https://elsewhere.example/")));
        Assert.Equal(Browser, Boxes(() => Core.Navigate("https://harbor-game.example/news?browser=1")));
        Assert.Equal("https://harbor-game.example/harbour/2", Core.Source);
    }

    [Fact]
    public void ToolbarGoesHomeReloadsAndOpensTheBrowser()
    {
        Start();
        Core.Navigate("https://harbor-game.example/harbour/2");
        WaitFor(() => Status == Failed);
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
}

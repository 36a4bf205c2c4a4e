using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class SetupTests
{
    const string WebView2Key = @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

    // 覆盖安装：解出内嵌的客户端，保留用户的 cs_config.json，并用内嵌的 wv2setup 装上 WebView2 运行时
    [Fact]
    public void InstallUnpacksClientKeepsConfigAndInstallsWebView2()
    {
        Registry.CurrentUser.DeleteSubKeyTree(WebView2Key, false);
        string target = Kit.TempDir();
        string cfg = Kit.ConfigIn(target, "{ \"port\": 19123 }");
        string lastMsg = null;
        int lastPct = -1;

        Setup.Install(target, false, delegate(string msg, int pct) { lastMsg = msg; lastPct = pct; });

        Assert.True(File.Exists(Path.Combine(target, "CSGuard.exe")));
        Assert.True(File.Exists(Path.Combine(target, "runtime", "node.exe")));
        Assert.True(File.Exists(Path.Combine(target, "app", "_launch_watchdog.mjs")));
        Assert.Equal("{ \"port\": 19123 }", File.ReadAllText(cfg));
        Assert.Equal("安装完成", lastMsg);
        Assert.Equal(100, lastPct);
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(WebView2Key))
            Assert.False(string.IsNullOrEmpty(k.GetValue("pv") as string));
        Directory.Delete(target, true); // 别让下次安装把它当成上次的安装目录
    }

    [Fact]
    public void WindowWarnsWhenNoWebView2RuntimeIsRegistered()
    {
        Registry.CurrentUser.DeleteSubKeyTree(WebView2Key, false);
        using (UiThread ui = new UiThread(() => new InstallForm()))
        {
            Assert.Equal(Setup.AppDir, ui.Do(() => ((TextBox)Kit.Field(ui.Form, "dirBox")).Text));
            Assert.StartsWith("未检测到 Microsoft Edge WebView2 运行时", ui.Do(() => ((Label)Kit.Field(ui.Form, "statusLbl")).Text));
        }
    }
}

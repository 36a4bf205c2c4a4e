/*
 * Tests the installer. It checks an install over an earlier one in the default directory and an
 * install into a folder that holds other files. It also checks the install window's warning when
 * the WebView2 registry key is absent. The key is deleted first, so a "pv" value found afterwards
 * can only have been written by the wv2setup that Install runs.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class SetupTests
{
    const string WebView2Key = @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

    // 在默认目录覆盖安装：解出内嵌的客户端，保留用户的 cs_config.json，并用内嵌的 wv2setup 装上 WebView2 运行时
    [Fact]
    public void InstallUnpacksClientKeepsConfigAndInstallsWebView2()
    {
        Registry.CurrentUser.DeleteSubKeyTree(WebView2Key, false);
        string xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // AppDir is read while XDG_DATA_HOME points at a fresh temp directory, and the variable is
        // restored in finally even if Install throws.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Kit.TempDir());
        string target = Setup.AppDir;
        // An empty CSGuard.exe already in the target makes this an install over an earlier one.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(target).FullName, "CSGuard.exe"), "");
        string cfg = Kit.ConfigIn(target, "{ \"port\": 19123 }");
        string lastMsg = null;
        int lastPct = -1;

        // The callback keeps only the last message and percent, and those must end as the
        // completion text and 100.
        try { Setup.Install(target, false, delegate(string msg, int pct) { lastMsg = msg; lastPct = pct; }); }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdg); }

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

    // 选了一个放着别的文件的目录：那些文件不能被删
    [Fact]
    public void InstallIntoAFolderWithOtherFilesKeepsThem()
    {
        string target = Kit.TempDir();
        File.WriteAllText(Path.Combine(target, "mine.txt"), "x");
        Setup.Install(target, false, delegate(string msg, int pct) { });
        Assert.True(File.Exists(Path.Combine(target, "mine.txt")));
        Assert.True(File.Exists(Path.Combine(target, "CSGuard.exe")));
        Directory.Delete(target, true);
    }

    [Fact]
    public void WindowWarnsWhenNoWebView2RuntimeIsRegistered()
    {
        // With the key gone, the window must show the missing-runtime warning, and its directory
        // box must default to Setup.AppDir.
        Registry.CurrentUser.DeleteSubKeyTree(WebView2Key, false);
        using (UiThread ui = new UiThread(() => new InstallForm()))
        {
            Assert.Equal(Setup.AppDir, ui.Do(() => ((TextBox)Kit.Field(ui.Form, "dirBox")).Text));
            Assert.StartsWith("未检测到 Microsoft Edge WebView2 运行时", ui.Do(() => ((Label)Kit.Field(ui.Form, "statusLbl")).Text));
        }
    }
}

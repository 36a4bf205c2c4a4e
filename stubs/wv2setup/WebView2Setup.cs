// 替身：代替 Microsoft Edge WebView2 运行时安装程序（Setup 内嵌为 wv2setup）。
// 带 /install 运行时把自己的版本号写成 "pv"，放在 Setup.HasWebView2 / WebView2Installed 检测的注册表项下。
using System;
using System.Reflection;
using Microsoft.Win32;

static class WebView2Setup
{
    static int Main(string[] args)
    {
        if (Array.IndexOf(args, "/install") < 0)
        {
            Console.Error.WriteLine("用法：wv2setup /silent /install");
            return 1;
        }
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"))
            k.SetValue("pv", Assembly.GetExecutingAssembly().GetName().Version.ToString());
        return 0;
    }
}

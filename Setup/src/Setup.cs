/*
 * Installs the client as a graphical setup program: it extracts the embedded client.zip into a
 * chosen folder, creates shortcuts, registers an uninstall entry and adds an autostart link when
 * asked. If the runtime is missing, it then installs the embedded WebView2 runtime. InstallForm
 * collects the folder and options, then runs Setup.Install on a background thread. Install reports
 * each step through a callback, and SetProgress moves that text and percentage onto the UI thread.
 * Before the old files are replaced, user config is copied to a folder beside the default install
 * directory, then copied back over the extracted files. Every step is appended to a log in the
 * temp folder.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

// 图形化安装器（WinForms + 内嵌客户端包 client.zip）
// 运行：安装 WebView2 运行时（内嵌安装包，可静默装）
internal static class Setup
{
    internal const string APP_NAME = "客服值守控制台";
    internal const string APP_VER = "0.13.8";
    internal const string PUBLISHER = "valrirel";
    /// <summary>
    /// Relative paths of the user-data folders that are kept across a reinstall; backup and restore
    /// both walk this list in the same order.
    /// </summary>
    static readonly string[] UserDataSubDirs = new[] {
        Path.Combine("app", "cs_console", "config"),
        Path.Combine("app", "data"),
        Path.Combine("app", "custom")
    };
    /// <summary>
    /// Per-user uninstall key. Install writes it and PreviousInstallDir reads InstallLocation back
    /// from it to find an earlier install elsewhere.
    /// </summary>
    const string UNINST_KEY = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\CSGuardClient";
    internal const string CONTACT = "技术支持  微信：" + PUBLISHER + "   邮箱：support@helpdesk.example";

    /// <summary>
    /// WinForms needs a single-threaded apartment here, and CreateShortcut also uses COM. Startup
    /// failures are shown in a message box instead of surfacing as an unhandled crash.
    /// </summary>
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try { Application.Run(new InstallForm()); }
        catch (Exception ex) { MessageBox.Show("安装程序启动失败：" + ex.Message, APP_NAME); }
    }

    /// <summary>
    /// Default install folder under the per-user local application data folder, so no admin rights
    /// are needed. It is also the base for UserBakRoot.
    /// </summary>
    public static string AppDir
    {
        get
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(local, "CSGuardClient");
        }
    }

    /// <summary>
    /// Startup check used by the form. It accepts the runtime if either machine-wide key, or the
    /// per-user non-WOW key, has any "pv" value at all; registry errors count as not found.
    /// </summary>
    public static bool HasWebView2()
    {
        string[] keys = new string[] {
            @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
            @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"
        };
        foreach (string rk in keys)
        {
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(rk)) { if (k != null && k.GetValue("pv") != null) return true; }
            }
            catch { }
        }
        try
        {
            using (var k = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"))
            { if (k != null && k.GetValue("pv") != null) return true; }
        }
        catch { }
        return false;
    }

    // 用 WScript.Shell 建快捷方式（Windows 自带）
    public static void CreateShortcut(string lnkPath, string target, string workDir, string desc)
    {
        // Late-bound COM through the ProgID, so no interop assembly is referenced. Exceptions from
        // any InvokeMember call reach the caller, and every caller wraps this in try.
        Type t = Type.GetTypeFromProgID("WScript.Shell");
        object o = Activator.CreateInstance(t);
        try
        {
            object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, o, new object[] {
                lnkPath
            });
            Type scType = sc.GetType();
            scType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] {
                target
            });
            scType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] {
                workDir
            });
            scType.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] {
                desc
            });
            // ",0" selects the first icon resource inside the target file.
            scType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] {
                target + ",0"
            });
            scType.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
        }
        finally { Marshal.ReleaseComObject(o); }
    }

    // ---------- 诊断日志（在 %TEMP%\CSGuardSetup.log） ----------
    public static string SetupLogPath { get { return Path.Combine(Path.GetTempPath(), "CSGuardSetup.log"); } }
    /// <summary>
    /// Appends one timestamped UTF-8 line per call. Any I/O failure is swallowed, so logging can
    /// never abort the install.
    /// </summary>
    public static void Log(string msg)
    {
        try
        {
            File.AppendAllText(SetupLogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + Environment.NewLine, Encoding.UTF8);
        }
        catch { }
    }

    // 检测 WebView2 运行时（与 HasWebView2 相同思路，独立方法方便安装后再检一次）
    public static bool WebView2Installed()
    {
        string[] keys = new string[] {
            @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
            @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"
        };
        foreach (string rk in keys)
        {
            foreach (RegistryKey hive in new RegistryKey[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                try
                {
                    using (var k = hive.OpenSubKey(rk))
                    {
                        if (k != null)
                        {
                            string pv = k.GetValue("pv") as string;
                            if (!string.IsNullOrEmpty(pv) && pv != "0.0.0.0") return true;
                        }
                    }
                }
                catch { }
            }
        }
        return false;
    }

    // ---------- 重装前保留客户配置与密钥 ----------
    // 放在默认安装目录旁边而不是里面，在默认目录重装时不会被一起删掉
    static string UserBakRoot { get { return AppDir + "_upgrade_bak"; } }

    /// <summary>
    /// Returns the InstallLocation recorded by a previous install only if that folder still exists
    /// and is not the current target. For example, "D:\App\" and "d:\app" compare equal after
    /// trimming the trailing backslash and ignoring case, so the result is null. Any registry error
    /// also gives null.
    /// </summary>
    static string PreviousInstallDir(string target)
    {
        try
        {
            using (var k = Registry.CurrentUser.OpenSubKey(UNINST_KEY))
            {
                if (k != null)
                {
                    string p = k.GetValue("InstallLocation") as string;
                    if (!string.IsNullOrEmpty(p) && Directory.Exists(p)
                        && !string.Equals(p.TrimEnd('\\'), target.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    {
                        Log("上次安装目录: " + p);
                        return p;
                    }
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Recursively copies every file under src into dst, overwriting existing files. A missing src
    /// is a no-op, and a file that fails to copy is logged and skipped rather than stopping the
    /// copy.
    /// </summary>
    static void CopyDirTree(string src, string dst)
    {
        if (!Directory.Exists(src)) return;
        Directory.CreateDirectory(dst);
        foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
        {
            // Strips the src prefix to get the relative path, e.g. src "C:\a\cfg" and file
            // "C:\a\cfg\x\y.json" give "x\y.json".
            string rel = f.Substring(src.Length).TrimStart('\\', '/');
            string dstFile = Path.Combine(dst, rel);
            string dstDir = Path.GetDirectoryName(dstFile);
            if (!Directory.Exists(dstDir)) Directory.CreateDirectory(dstDir);
            try { File.Copy(f, dstFile, true); }
            catch (Exception ex) { Log("复制跳过 " + rel + ": " + ex.Message); }
        }
    }

    /// <summary>
    /// Clears any earlier backup first, so the backup holds only this run's data. Returns how many
    /// of the listed subfolders existed and were copied (0 to 3). Install logs and reports only
    /// when this count is positive.
    /// </summary>
    static int BackupUserData(string fromDir)
    {
        try { if (Directory.Exists(UserBakRoot)) Directory.Delete(UserBakRoot, true); } catch { }
        int n = 0;
        foreach (string rel in UserDataSubDirs)
        {
            string srcDir = Path.Combine(fromDir, rel);
            if (!Directory.Exists(srcDir)) continue;
            CopyDirTree(srcDir, Path.Combine(UserBakRoot, rel));
            n++;
            Log("已备份 " + rel);
        }
        return n;
    }

    /// <summary>
    /// Runs whenever the backup root exists and copies each saved subfolder over the freshly
    /// extracted files, so kept config wins over the copies shipped in client.zip.
    /// </summary>
    static void RestoreUserData(string toDir)
    {
        if (!Directory.Exists(UserBakRoot)) return;
        foreach (string rel in UserDataSubDirs)
        {
            string srcDir = Path.Combine(UserBakRoot, rel);
            if (!Directory.Exists(srcDir)) continue;
            CopyDirTree(srcDir, Path.Combine(toDir, rel));
            Log("已恢复 " + rel);
        }
    }

    /// <summary>
    /// Returns true right away if the runtime is already registered. Otherwise it writes the
    /// embedded "wv2setup" resource to a temp exe, runs it silently and judges success by checking
    /// the registry again. It returns false on a missing resource, a timeout or an exception, and
    /// never throws.
    /// </summary>
    static bool EnsureWebView2(Action<string, int> progress)
    {
        if (WebView2Installed())
        {
            Log("WebView2 运行时已存在，跳过安装");
            return true;
        }
        Log("WebView2 运行时缺失，开始静默安装");
        progress("正在安装浏览器组件（首次约 1-2 分钟，请稍候）…", 95);

        string tmp = Path.Combine(Path.GetTempPath(), "MicrosoftEdgeWebview2Setup.exe");
        try
        {
            // 使用内嵌离线安装包 wv2setup
            Stream res = Assembly.GetExecutingAssembly().GetManifestResourceStream("wv2setup");
            if (res == null)
            {
                Log("安装包内缺少 WebView2 安装程序");
                return false;
            }
            // Both streams are disposed before the process starts, so the exe is fully written and
            // no longer held open.
            using (res) using (FileStream fs = File.Create(tmp)) res.CopyTo(fs);

            var psi = new ProcessStartInfo(tmp, "/silent /install") { UseShellExecute = false, CreateNoWindow = true };
            using (var p = Process.Start(psi))
            {
                // Waits up to 300000 ms (5 minutes). On timeout the installer is killed and the
                // run counts as failed.
                if (!p.WaitForExit(300000))
                {
                    try { p.Kill(); } catch { }
                    Log("WebView2 安装超时");
                    return false;
                }
                Log("WebView2 安装进程退出码=" + p.ExitCode);
            }

            // The exit code is only logged; success is decided by whether the registry now shows a
            // usable version.
            bool ok = WebView2Installed();
            Log("WebView2 安装后检测结果=" + ok);
            return ok;
        }
        catch (Exception ex)
        {
            Log("WebView2 自动安装失败: " + ex.GetType().Name + " " + ex.Message);
            return false;
        }
        finally
        {
            // The temp installer is removed on every path, including success, timeout and
            // exceptions.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        }
    }

    /// <summary>
    /// Step order matters: user data is backed up before the target may be deleted, the zip is
    /// extracted, then the backup is restored over it, followed by shortcuts, the uninstall entry,
    /// autostart and WebView2. Progress runs 3, 6, 10–80, 84, 89, 93, 95 and then 100. Only a
    /// failure to create the folder, a missing client.zip or a failed extraction throws. Other
    /// failures are logged or ignored so the install can continue.
    /// </summary>
    public static void Install(string target, bool autostart, Action<string, int> progress)
    {
        Log("===== 开始安装 target=" + target + " =====");
        progress("正在准备安装目录…", 3);

        // 覆盖安装时保留客户店铺配置与密钥
        string bakSrc = null;
        try
        {
            // A config folder inside the target means the install is going over itself. Otherwise
            // user data may be taken from an earlier install in a different folder.
            if (Directory.Exists(Path.Combine(target, "app", "cs_console", "config")))
                bakSrc = target;
            else
                bakSrc = PreviousInstallDir(target);
            if (bakSrc != null)
            {
                int n = BackupUserData(bakSrc);
                if (n > 0) { Log("客户数据已备份到 " + UserBakRoot); progress("已备份店铺配置和密钥…", 6); }
            }
        }
        catch (Exception ex) { Log("备份客户数据失败（继续安装）: " + ex.Message); }

        // 装过本程序的目录（有 CSGuard.exe）整个换新；别的目录只解压进去，不删里面原有的文件
        try { if (File.Exists(Path.Combine(target, "CSGuard.exe"))) Directory.Delete(target, true); }
        catch (Exception ex) { Log("删除旧目录失败，改为覆盖安装: " + ex.GetType().Name + " " + ex.Message); }
        // Creating the folder is the first failure that stops the install; the exception text
        // reaches the form's error handler.
        try { Directory.CreateDirectory(target); }
        catch (Exception ex)
        {
            Log("创建目录失败: " + ex);
            throw new Exception("无法创建安装目录 " + target + "：" + ex.Message);
        }
        progress("正在解压程序文件…", 10);

        Assembly asm = Assembly.GetExecutingAssembly();
        // The archive is read directly from the embedded resource stream without writing a temp
        // copy.
        using (Stream s = asm.GetManifestResourceStream("client.zip"))
        {
            if (s == null) throw new Exception("安装包内缺少 client.zip");
            using (var zip = new ZipArchive(s, ZipArchiveMode.Read))
            {
                int total = zip.Entries.Count, done = 0;
                foreach (var e in zip.Entries)
                {
                    string path = Path.Combine(target, e.FullName.Replace('/', Path.DirectorySeparatorChar));
                    // An entry with an empty Name is a directory entry (its FullName ends in '/'),
                    // so only the folder is created.
                    if (string.IsNullOrEmpty(e.Name))
                    {
                        Directory.CreateDirectory(path);
                    }
                    else
                    {
                        string dir = Path.GetDirectoryName(path);
                        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                        // Existing files are overwritten. A failed entry is logged and rethrown
                        // with its name, which stops the whole install.
                        try { e.ExtractToFile(path, true); }
                        catch (Exception ex) { Log("解压失败 " + e.FullName + " -> " + ex.GetType().Name + " " + ex.Message);
                            throw new Exception("解压 " + e.FullName + " 失败：" + ex.Message);
                        }
                    }
                    done++;
                    // Extraction fills 10–80 percent, e.g. 100 of 200 entries gives 10 + 35 = 45.
                    if (total > 0) progress("正在解压程序文件… (" + done + "/" + total + ")", 10 + (int)(done * 70.0 / total));
                }
            }
        }

        // 恢复客户数据
        try { RestoreUserData(target); }
        catch (Exception ex) { Log("恢复客户数据失败: " + ex.Message); }

        // 桌面快捷方式
        progress("正在创建快捷方式…", 84);
        // Used as the shortcut target, the icon source and the uninstall DisplayIcon.
        string exePath = Path.Combine(target, "CSGuard.exe");
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // A failed desktop shortcut is silently ignored, as are the Start menu, uninstall registry
        // and autostart steps below.
        try { CreateShortcut(Path.Combine(desktop, "客服值守控制台.lnk"), exePath, target, APP_NAME); } catch { }

        // 开始菜单项
        string startMenuDir;
        // One try covers the whole Start menu folder, so a failure there skips the remaining Start
        // menu shortcuts. The manual shortcut has its own try, so only it is skipped if it fails.
        try
        {
            startMenuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), APP_NAME);
            Directory.CreateDirectory(startMenuDir);
            CreateShortcut(Path.Combine(startMenuDir, "客服值守控制台.lnk"), exePath, target, APP_NAME);
            CreateShortcut(Path.Combine(startMenuDir, "卸载 " + APP_NAME + ".lnk"), Path.Combine(target, "卸载.bat"), target, "卸载");
            // 使用说明
            try { CreateShortcut(Path.Combine(startMenuDir, "使用说明.lnk"), Path.Combine(target, "使用说明.pdf"), target, "使用说明"); } catch { }
        }
        catch { }

        // 卸载信息（控制面板/设置）
        progress("正在登记卸载信息…", 89);
        try
        {
            using (var uk = Registry.CurrentUser.CreateSubKey(UNINST_KEY))
            {
                uk.SetValue("DisplayName", APP_NAME);
                uk.SetValue("DisplayVersion", APP_VER);
                uk.SetValue("Publisher", PUBLISHER);
                uk.SetValue("DisplayIcon", exePath);
                uk.SetValue("InstallLocation", target);
                // The uninstall command is quoted because the install path may contain spaces.
                uk.SetValue("UninstallString", "\"" + Path.Combine(target, "卸载.bat") + "\"");
                uk.SetValue("NoModify", 1, RegistryValueKind.DWord);
                uk.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }
        catch { }

        // 开机自启
        progress("正在设置开机自启…", 93);
        string startupLnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "客服值守控制台.lnk");
        // An unchecked option also removes a startup shortcut left by an earlier install.
        try
        {
            if (autostart) CreateShortcut(startupLnk, exePath, target, APP_NAME);
            else if (File.Exists(startupLnk)) File.Delete(startupLnk);
        }
        catch { }

        // 浏览器组件（WebView2）
        bool wvOk = EnsureWebView2(progress);
        // Both branches reach 100 percent. When the runtime is not ready, the message tells the
        // user to install it manually instead of reporting an error.
        if (wvOk)
        {
            progress("安装完成", 100);
            Log("安装成功 target=" + target);
        }
        else
        {
            progress("安装完成（浏览器组件需要手动装）", 100);
            Log("安装完成但 WebView2 未就绪，请在安装目录手动运行 MicrosoftEdgeWebview2Setup.exe");
        }
    }
}

// ---------- WinForms 界面 ----------
internal class InstallForm : Form
{
    /// <summary>
    /// Controls that DoInstall and its completion callbacks read or toggle after construction.
    /// </summary>
    TextBox dirBox;
    CheckBox autoChk, runChk;
    Button installBtn, browseBtn, finishBtn;
    Label statusLbl;
    ProgressBar bar;
    Label pathHint;
    /// <summary>
    /// Set only after a successful install. It makes a second DoInstall call a no-op.
    /// </summary>
    bool installed;

    /// <summary>
    /// Dark theme colours shared by the constructor and StyleButton.
    /// </summary>
    Color BG = Color.FromArgb(10, 14, 22), CARD = Color.FromArgb(20, 26, 38), INK = Color.FromArgb(232, 236, 244), INK2 = Color.FromArgb(139, 148, 167), ACC = Color.FromArgb(34, 211, 238), ACC2 = Color.FromArgb(139, 92, 246);

    /// <summary>
    /// Builds a fixed-size form with absolute layout. The install and finish buttons share the same
    /// bounds, and only one is visible at a time. The runtime warning is shown once, at
    /// construction.
    /// </summary>
    public InstallForm()
    {
        Text = "客服值守控制台 安装程序";
        Width = 760; Height = 560;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        BackColor = BG;
        ForeColor = INK;
        Font = new Font("Microsoft YaHei", 9.5f);

        // 顶部横幅
        var banner = new Panel { Dock = DockStyle.Top, Height = 96, BackColor = Color.FromArgb(13, 18, 28) };
        Controls.Add(banner);
        var logo = new Label { Text = "★", Font = new Font("Segoe UI", 22, FontStyle.Bold), ForeColor = ACC, Bounds = new Rectangle(28, 22, 48, 48), TextAlign = ContentAlignment.MiddleCenter };
        banner.Controls.Add(logo);
        var title = new Label { Text = "客服值守控制台  安装程序", Font = new Font("Microsoft YaHei", 15f, FontStyle.Bold), ForeColor = INK, Bounds = new Rectangle(84, 22, 420, 32) };
        banner.Controls.Add(title);
        var sub = new Label { Text = "版本 " + Setup.APP_VER + "   ·   智能客服自动值守   ·   微信 " + Setup.PUBLISHER + "   ·   邮箱 support@helpdesk.example", Font = new Font("Microsoft YaHei", 8f), ForeColor = INK2, Bounds = new Rectangle(86, 56, 660, 22) };
        banner.Controls.Add(sub);

        // 安装目录
        var dirLbl = new Label { Text = "安装到：", ForeColor = INK2, Bounds = new Rectangle(34, 126, 80, 24) };
        Controls.Add(dirLbl);
        dirBox = new TextBox { Text = Setup.AppDir, Bounds = new Rectangle(116, 122, 500, 28), BackColor = CARD, ForeColor = INK, BorderStyle = BorderStyle.FixedSingle };
        Controls.Add(dirBox);
        browseBtn = new Button { Text = "更改…", Bounds = new Rectangle(626, 121, 96, 30) };
        StyleButton(browseBtn, false);
        // Starts the folder picker at the current text and changes the box only when the user
        // confirms.
        browseBtn.Click += delegate(object sender, EventArgs e) { FolderBrowserDialog f = new FolderBrowserDialog(); f.SelectedPath = dirBox.Text; if (f.ShowDialog() == DialogResult.OK) dirBox.Text = f.SelectedPath; };
        Controls.Add(browseBtn);

        // 选项
        autoChk = new CheckBox { Text = "开机自动启动（开机后在右下角托盘常驻）", ForeColor = INK, Bounds = new Rectangle(116, 166, 520, 26), Checked = true };
        Controls.Add(autoChk);
        runChk = new CheckBox { Text = "安装完成后立即启动", ForeColor = INK, Bounds = new Rectangle(116, 196, 300, 26), Checked = true };
        Controls.Add(runChk);

        // 提示
        var tip = new Panel { Bounds = new Rectangle(34, 240, 688, 96), BackColor = CARD };
        Controls.Add(tip);
        var tipLbl = new Label { Text = "安装后：程序常驻右下角托盘，值守在后台自动运行。\n" +
            "关闭窗口＝隐藏到托盘，值守不停；右键托盘「退出」才彻底停止。\n" +
            "首次安装会自动补装浏览器组件（需联网，约 1-2 分钟），请不要关闭窗口。\n" +
            "运行前请确认已安装 ego lite 浏览器，并在其中登录店铺子账号。",
            ForeColor = INK2, Font = new Font("Microsoft YaHei", 9f), Bounds = new Rectangle(16, 10, 656, 76) };
        tip.Controls.Add(tipLbl);

        // 状态 + 按钮
        statusLbl = new Label { Text = "点击「开始安装」", ForeColor = INK2, Bounds = new Rectangle(34, 338, 688, 66) };
        Controls.Add(statusLbl);
        bar = new ProgressBar { Bounds = new Rectangle(34, 380, 688, 10), Style = ProgressBarStyle.Continuous, Minimum = 0, Maximum = 100 };
        Controls.Add(bar);
        pathHint = new Label { Text = "", ForeColor = ACC, Bounds = new Rectangle(34, 400, 688, 22) };
        Controls.Add(pathHint);

        installBtn = new Button { Text = "开始安装", Bounds = new Rectangle(500, 452, 220, 44) };
        StyleButton(installBtn, true);
        installBtn.Click += delegate(object sender, EventArgs e) { DoInstall(); };
        Controls.Add(installBtn);

        finishBtn = new Button { Text = "完成", Bounds = new Rectangle(500, 452, 220, 44) };
        StyleButton(finishBtn, true);
        finishBtn.Visible = false;
        finishBtn.Click += delegate(object sender, EventArgs e) { Close(); };
        Controls.Add(finishBtn);

        // 检测 WebView2
        if (!Setup.HasWebView2())
        {
            // Only a warning in amber: installing is still allowed, since Install tries to add the
            // runtime itself.
            statusLbl.Text = "未检测到 Microsoft Edge WebView2 运行时，请先安装安装包内附的 MicrosoftEdgeWebview2Setup.exe";
            statusLbl.ForeColor = Color.FromArgb(251, 191, 36);
        }
    }

    /// <summary>
    /// Primary buttons are borderless and accent-filled; secondary buttons get a 1px translucent
    /// border on the card colour.
    /// </summary>
    void StyleButton(Button b, bool primary)
    {
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = primary ? 0 : 1;
        b.FlatAppearance.BorderColor = Color.FromArgb(255, 255, 255, 40);
        b.BackColor = primary ? ACC : CARD;
        b.ForeColor = primary ? Color.FromArgb(4, 18, 26) : INK;
        b.Font = new Font("Microsoft YaHei", 10f, primary ? FontStyle.Bold : FontStyle.Regular);
        b.Cursor = Cursors.Hand;
    }

    void SetProgress(string msg, int pct)
    {
        // Install calls this from the worker thread, so the call is re-posted to the UI thread
        // with BeginInvoke, which does not block the worker.
        if (InvokeRequired) { BeginInvoke(new Action(delegate { SetProgress(msg, pct); })); return; }
        statusLbl.Text = msg; statusLbl.ForeColor = INK2;
        // Clamps to the bar's 0–100 range, so an out-of-range percentage cannot throw in the
        // ProgressBar setter.
        bar.Value = pct < 0 ? 0 : (pct > 100 ? 100 : pct);
    }

    void DoInstall()
    {
        if (installed) return;
        string target = dirBox.Text.Trim();
        // Minimal check: at least 3 characters and a colon, e.g. "D:\" passes and "app" is
        // rejected.
        if (target.Length < 3 || target.IndexOf(':') < 0) { MessageBox.Show("请填写完整的安装路径，例如 D:\\客服值守", "客服值守控制台"); return; }
        installBtn.Enabled = false; browseBtn.Enabled = false; dirBox.Enabled = false; autoChk.Enabled = false; runChk.Enabled = false;
        // The checkbox values are read here on the UI thread, so the worker never touches the
        // controls.
        bool autostart = autoChk.Checked, runAfter = runChk.Checked;

        (new Thread(delegate()
        {
            try
            {
              // A background thread, so closing the window does not keep the process alive.
              Setup.Install(target, autostart, delegate(string msg, int pct) { SetProgress(msg, pct); });
              // Completion UI changes are marshalled to the UI thread the same way as progress
              // updates.
              BeginInvoke(new Action(delegate()
              {
                // The finish button takes the install button's place; it only closes the form.
                installed = true; installBtn.Visible = false; finishBtn.Visible = true;
                  // 浏览器组件没装上时保留 Install 最后给的提示
                  if (Setup.WebView2Installed()) statusLbl.Text = "安装完成，已创建桌面快捷方式（使用说明在安装目录和开始菜单）。";
                  // When the runtime is not ready, the text from Install's last progress call
                  // stays, now shown in the accent colour.
                  statusLbl.ForeColor = ACC;
                  pathHint.Text = "安装位置：" + target;
                  // A launch failure is ignored, since the install itself already succeeded.
                  if (runAfter) { try { Process.Start(Path.Combine(target, "CSGuard.exe")); } catch { } }
              }));
            }
            catch (Exception ex)
            {
                BeginInvoke(new Action(delegate()
                {
                    // Turns the inputs back on so the user can fix the path and retry. The message
                    // points to the setup log for details.
                    installBtn.Enabled = true; browseBtn.Enabled = true; dirBox.Enabled = true; autoChk.Enabled = true; runChk.Enabled = true;
                    statusLbl.Text = "安装失败：" + ex.Message + "\r\n详细日志：" + Setup.SetupLogPath; statusLbl.ForeColor = Color.FromArgb(248, 113, 113);
                    bar.Value = 0;
                }));
            }
        }) { IsBackground = true }).Start();
    }
}

/*
 * Starts the console. It takes a named mutex so only one copy runs, loads the saved license and
 * writes the machine ID to the license folder. It then starts a heartbeat thread and shows the
 * activation dialog before the main window when the license is not usable. License keeps all
 * license state in static fields shared by the UI and background threads. Load reads the server
 * address and the license file, Activate and Heartbeat post JSON and update Key, Plan and Expire,
 * and Save writes them back. The update check asks the same server for the latest version,
 * compares it with the version on disk, and can download and launch an installer and then exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

static class Program
{
    /// <summary>
    /// Fallback version used by CurVersion when no version file is found; it is also sent in the
    /// update check's User-Agent.
    /// </summary>
    internal const string APP_VER = "0.13.8";

    [STAThread]
    static void Main()
    {
        try
        {
            // Both handlers only log. Log swallows its own failures, so these handlers cannot
            // raise further exceptions.
            AppDomain.CurrentDomain.UnhandledException += (s, e) => { Log("Unhandled: " + e.ExceptionObject); };
            Application.ThreadException += (s, e) => { Log("Thread: " + e.Exception); };
            Run();
        }
        catch (Exception ex) { Log("Main: " + ex); }
    }

    /// <summary>
    /// Appends a timestamped line to error.log in the per-user local application data folder. Every
    /// failure is ignored, so any thread or catch block can call it.
    /// </summary>
    internal static void Log(string msg)
    {
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CSGuard");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "error.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + msg + "\n");
        }
        catch { }
    }

    // ---- 自动更新 ----
    // 当前版本：优先读安装包/发布包里的 version.txt（app_ver.txt），保证和打包脚本的版本统一；读不到才用程序内置的。
    internal static string CurVersion()
    {
        try
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            string[] cands = {
                Path.Combine(dir, "app\\version.txt"),
                Path.Combine(dir, "app\\app_ver.txt"),
                Path.Combine(dir, "version.txt"),
            };
            foreach (string c in cands)
            {
                try
                {
                    if (File.Exists(c))
                    {
                        string v = File.ReadAllText(c).Trim();
                        // The pattern needs at least two dot-separated number groups. "1.2.3" is
                        // accepted, while "1" or "v1.2" is skipped and the next candidate file is
                        // tried.
                        if (v.Length > 0 && Regex.IsMatch(v, @"^\d+(\.\d+)+$")) return v;
                    }
                }
                catch { }
            }
        }
        catch { }
        return APP_VER;
    }

    // 后台检查更新，发现新版本就弹给用户。
    internal static void CheckUpdateAsync(Form owner, bool silent)
    {
        // The request runs off the UI thread; the result is handed to the owner form's thread
        // through BeginInvoke.
        new Thread(delegate()
        {
            string latest = "", url = "", err = "";
            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.Encoding = Encoding.UTF8;
                    // The agent string carries the built-in APP_VER, not the version that
                    // CurVersion reads from disk.
                    wc.Headers[HttpRequestHeader.UserAgent] = "CSGuard/" + APP_VER;
                    string json = wc.DownloadString(License.Api + "/api/version");
                    // A missing key gives an empty string, which the checks in show treat as no
                    // version information.
                    latest = PickJson(json, "latest");
                    url = PickJson(json, "url");
                }
            }
            catch (Exception ex) { err = ex.Message; }

            Action show = delegate()
            {
                try
                {
                    string cur = CurVersion();
                    if (!string.IsNullOrEmpty(err))
                    {
                        if (!silent) MessageBox.Show(owner, "检查更新失败：" + err, "检查更新");
                        return;
                    }
                    if (string.IsNullOrEmpty(latest))
                    {
                        if (!silent) MessageBox.Show(owner, "服务器没有返回版本信息。", "检查更新");
                        return;
                    }
                    // For example, latest "0.13.10" against current "0.13.8" compares 0 with 0, 13
                    // with 13, then 10 with 8, so CompareVer returns 1 and the prompt is shown.
                    // Comparing parts as numbers keeps "10" above "8".
                    if (CompareVer(latest, cur) <= 0)
                    {
                        if (!silent) MessageBox.Show(owner, "已经是最新版本 " + cur + "。", "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    DialogResult r = MessageBox.Show(owner,
                        "发现新版本 " + latest + "（当前 " + cur + "）。\n\n是否现在下载并安装？\n安装包下载完成后会自动启动，本程序会退出，安装完成后请重新打开。",
                        "发现新版本", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                    if (r != DialogResult.Yes) return;
                    DownloadAndRun(url, latest, owner);
                }
                catch (Exception ex) { Log("CheckUpdate.show: " + ex.Message); }
            };
            // If the owner is null or has no window handle yet, nothing is shown, even when silent
            // is false.
            try { if (owner != null && owner.IsHandleCreated) owner.BeginInvoke(show); } catch { }
        })
        { IsBackground = true }.Start();
    }

    static void DownloadAndRun(string url, string latest, Form owner)
    {
        try
        {
            if (string.IsNullOrEmpty(url)) { MessageBox.Show(owner, "服务器没有提供下载地址，请加微信 demo_support 获取。", "提示"); return; }
            // A relative address such as "/dl/setup.exe" is joined to the license server address.
            if (!url.StartsWith("http")) url = License.Api + url;
            // The file name includes the latest version, so downloading the same version again
            // overwrites the same temp file.
            string tmp = Path.Combine(Path.GetTempPath(), "CSGuard-Setup-" + latest + ".exe");
            MessageBox.Show(owner, "正在后台下载新版本（约 39MB），下载完成后会自动启动安装程序。\n下载期间值守继续运行。", "正在下载", MessageBoxButtons.OK, MessageBoxIcon.Information);
            new Thread(delegate()
            {
                try
                {
                    using (WebClient wc = new WebClient()) { wc.DownloadFile(url, tmp); }
                    Process.Start(tmp);
                    // 安装程序要替换 runtime\node.exe，退出前停掉值守服务
                    MainForm mf = owner as MainForm;
                    if (mf != null) mf.StopAll();
                    // Environment.Exit ends the whole process from this worker thread without
                    // returning to the message loop, so StopAll has to run before it.
                    Environment.Exit(0);
                }
                catch (Exception ex)
                {
                    Log("DownloadUpdate: " + ex.Message);
                    // This message box has no owner because it is shown from the worker thread,
                    // not the UI thread.
                    try { MessageBox.Show("下载失败：" + ex.Message + "\n\n可以到官网手动下载。", "更新失败"); } catch { }
                }
            })
            { IsBackground = true }.Start();
        }
        catch (Exception ex) { Log("DownloadAndRun: " + ex.Message); }
    }

    /// <summary>
    /// Returns the first string value stored under key. It returns "" when json is null, the key is
    /// absent, or the value is not quoted, such as a number or a boolean. The captured value ends
    /// at the next double quote.
    /// </summary>
    static string PickJson(string json, string key)
    {
        Match m = Regex.Match(json ?? "", "\"" + key + "\"\\s*:\\s*\"([^\"]*)\"");
        return m.Success ? m.Groups[1].Value : "";
    }

    // 比较语义化版本：1=a 更新，-1=b 更新，0=一样
    static int CompareVer(string a, string b)
    {
        try
        {
            // Missing parts count as 0, so "1.2" equals "1.2.0". Each part keeps only its first
            // run of digits, so "3-beta" reads as 3 and a part with no digits reads as 0.
            string[] pa = (a ?? "").Split('.');
            string[] pb = (b ?? "").Split('.');
            int n = Math.Max(pa.Length, pb.Length);
            for (int i = 0; i < n; i++)
            {
                int va = 0, vb = 0;
                if (i < pa.Length) int.TryParse(Regex.Match(pa[i], @"\d+").Value, out va);
                if (i < pb.Length) int.TryParse(Regex.Match(pb[i], @"\d+").Value, out vb);
                if (va != vb) return va > vb ? 1 : -1;
            }
        }
        catch { }
        return 0;
    }

    static void Run()
    {
        bool fresh;
        // fresh is false when another process already owns a mutex with this name. The using keeps
        // it owned for all of Run, including Application.Run.
        using (new Mutex(true, "CSGuardConsole_SingleInstance_v1", out fresh))
        {
            if (!fresh)
            {
                MessageBox.Show("客服值守控制台已经在运行了。\n请看屏幕右下角的托盘图标（双击可打开）。",
                    "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Load has to run before the heartbeat thread and the Usable check, because both read
            // the Key and Expire it fills in. It also sets Api, which the update check later uses.
            License.Load();
            // 把“本机机器码”写进授权目录
            try { System.IO.Directory.CreateDirectory(License.Dir); System.IO.File.WriteAllText(System.IO.Path.Combine(License.Dir, "machine.txt"), License.MachineId()); } catch { }
            // 后台心跳：刷新授权到期时间（不阻塞界面）
            new Thread(delegate()
            {
                while (true)
                {
                    try { License.Heartbeat(); } catch { }
                    // The first heartbeat runs right away at startup, alongside the Usable check
                    // below; after that it repeats every 300000 ms.
                    Thread.Sleep(300000); // 5 分钟一次
                }
            })
            { IsBackground = true }.Start();
            // 授权不可用（未激活或过了宽限期）就先激活，激活成功才进控制台
            if (!License.Usable())
            {
                // Closing the dialog without a successful activation returns from Run, so the
                // mutex is released and the program ends without opening MainForm.
                using (ActivateForm af = new ActivateForm())
                    if (af.ShowDialog() != DialogResult.OK) return;
            }
            Application.Run(new MainForm());
        }
    }
}


internal static class License
{
    // 授权服务器地址：优先读程序目录下的 license_server.txt（方便改）
    public static string Api = "http://203.0.113.10";

    /// <summary>
    /// Per-user folder that holds license.dat and machine.txt.
    /// </summary>
    public static string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CSGuardClient");
    public static string FilePath = Path.Combine(Dir, "license.dat");

    public static string Key = "";
    public static string Plan = "";
    public static string PlanName = "";
    /// <summary>
    /// Stays at MinValue until a valid expireAt is parsed, and that value is what Activated checks.
    /// </summary>
    public static DateTime Expire = DateTime.MinValue; // 本地时间

    /// <summary>
    /// Cached so that later calls skip the WMI queries and the hashing.
    /// </summary>
    static string _mid = null;
    public static string MachineId()
    {
        if (_mid != null) return _mid;
        string raw = "";
        try
        {
            using (var s = new System.Management.ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
                foreach (System.Management.ManagementObject o in s.Get()) { raw += Convert.ToString(o["ProcessorId"]); break; }
        }
        catch { }
        try
        {
            using (var s = new System.Management.ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard"))
                foreach (System.Management.ManagementObject o in s.Get()) { raw += "|" + Convert.ToString(o["SerialNumber"]); break; }
        }
        catch { }
        // If both queries failed or returned blank values, so raw holds only separators or spaces,
        // the ID is built from the machine name and OS version string instead.
        if (string.IsNullOrEmpty(raw.Trim('|', ' '))) raw = Environment.MachineName + "|" + Environment.OSVersion.VersionString;
        using (var sha = System.Security.Cryptography.SHA256.Create())
        {
            byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
            var sb = new StringBuilder();
            // Only the first 8 bytes of the hash are kept, giving a 16-character uppercase hex ID.
            for (int i = 0; i < 8; i++) sb.Append(h[i].ToString("X2"));
            _mid = sb.ToString();
        }
        return _mid;
    }

    public static void Load()
    {
        try
        {
            // 读一下程序目录里的服务器地址（如果换过）
            string cfg = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "license_server.txt");
            if (System.IO.File.Exists(cfg))
            {
                string u = System.IO.File.ReadAllText(cfg).Trim();
                // Only values that start with "http" are accepted. A trailing slash is removed so
                // that Api + "/api/..." does not double it.
                if (u.StartsWith("http")) Api = u.TrimEnd('/');
            }
            if (!Directory.Exists(Dir)) Directory.CreateDirectory(Dir);
            // Without a license file, Key and Expire keep their defaults, so Usable returns false
            // and the activation dialog is shown.
            if (!File.Exists(FilePath)) return;
            string json = File.ReadAllText(FilePath);
            Key = JStr(json, "key");
            Plan = JStr(json, "plan");
            PlanName = JStr(json, "planName");
            string exp = JStr(json, "expireAt");
            DateTime dt;
            // An empty or unparseable expireAt leaves Expire unchanged. Expire is always kept in
            // local time.
            if (!string.IsNullOrEmpty(exp) && DateTime.TryParse(exp, out dt)) Expire = dt.ToLocalTime();
        }
        catch (Exception ex) { Program.Log("License.Load: " + ex.Message); }
    }

    public static void Save()
    {
        try
        {
            if (!Directory.Exists(Dir)) Directory.CreateDirectory(Dir);
            // expireAt is written as UTC with a Z suffix and read back by Load. machineId is
            // written here but Load does not read it.
            string json = "{\"key\":\"" + Key + "\",\"plan\":\"" + Plan + "\",\"planName\":\"" + PlanName +
                          "\",\"expireAt\":\"" + Expire.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") +
                          "\",\"machineId\":\"" + MachineId() + "\"}";
            File.WriteAllText(FilePath, json);
        }
        catch (Exception ex) { Program.Log("License.Save: " + ex.Message); }
    }

    /// <summary>
    /// Checks only that a key and some expiry value exist, not whether the date has passed.
    /// </summary>
    public static bool Activated() { return !string.IsNullOrEmpty(Key) && Expire > DateTime.MinValue; }
    public static bool Expired() { return DateTime.Now > Expire; }
    /// <summary>
    /// For an expiry at 18:00 on day D, the license stays usable until 18:00 on day D+7, while
    /// Expired is already true during those seven days.
    /// </summary>
    public static bool Usable() { return Activated() && DateTime.Now <= Expire.AddDays(7); } // 到期后 7 天宽限
    /// <summary>
    /// Ceiling rounds partial days up: 1.2 days left gives 2 and 0.5 gives 1. After expiry, -0.5
    /// gives 0 and -1.5 gives -1.
    /// </summary>
    public static int DaysLeft() { return Activated() ? (int)Math.Ceiling((Expire - DateTime.Now).TotalDays) : 0; }

    public static string JStr(string json, string name)
    {
        Match m = Regex.Match(json, "\"" + name + "\"\\s*:\\s*\"([^\"]*)\"");
        return m.Success ? m.Groups[1].Value : "";
    }
    /// <summary>
    /// Success requires a literal "ok": true somewhere in the reply body.
    /// </summary>
    public static bool JOk(string json) { return Regex.IsMatch(json, "\"ok\"\\s*:\\s*true"); }
    /// <summary>
    /// The server's error text is used when present; otherwise a generic cannot-reach-server
    /// message is returned.
    /// </summary>
    public static string JErr(string json) { string e = JStr(json, "error"); return string.IsNullOrEmpty(e) ? "连不上授权服务器，请检查网络后再试" : e; }

    public static string Post(string path, string json)
    {
        try
        {
            using (WebClient wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                wc.Encoding = Encoding.UTF8;
                wc.Headers[HttpRequestHeader.UserAgent] = "CSGuard/" + Environment.OSVersion.Version.ToString();
                return wc.UploadString(Api + path, "POST", json);
            }
        }
        catch (WebException we)
        {
            // 服务器有时 HTTP 429/400，但带 JSON 正文 —— 也返回正文让调用方自己判断
            try { if (we.Response != null) using (var r = new System.IO.StreamReader(we.Response.GetResponseStream())) return r.ReadToEnd(); } catch { }
            // An empty return means no body could be read, and callers treat "" as the server
            // being unreachable.
            Program.Log("License.Post " + path + " -> " + we.Message);
            return "";
        }
        catch (Exception ex) { Program.Log("License.Post " + path + " -> " + ex.Message); return ""; }
    }

    // 返回 null 表示成功，否则是错误信息
    public static string Activate(string key)
    {
        key = (key ?? "").Trim().ToUpper();
        if (key.Length < 8) return "请输入完整的卡号";
        // The key is sent in upper case, the same form the activation dialog shows.
        string body = "{\"key\":\"" + key + "\",\"machineId\":\"" + MachineId() + "\"}";
        string res = Post("/api/activate", body);
        if (string.IsNullOrEmpty(res)) return "连不上授权服务器，请检查网络后重试";
        if (!JOk(res)) return JErr(res);
        Key = key;
        Plan = JStr(res, "plan");
        PlanName = JStr(res, "planName");
        string exp = JStr(res, "expireAt");
        DateTime dt;
        // If expireAt is missing or unparseable, Expire keeps its previous value while Key is
        // still set and saved.
        if (DateTime.TryParse(exp, out dt)) Expire = dt.ToLocalTime();
        Save();
        return null;
    }

    // 启动和定期心跳：从服务器刷新到期时间
    public static void Heartbeat()
    {
        try
        {
            // Nothing is sent before activation, because Heartbeat needs a key and an expiry.
            if (!Activated()) return;
            string body = "{\"key\":\"" + Key + "\",\"machineId\":\"" + MachineId() + "\"}";
            string res = Post("/api/heartbeat", body);
            // Network failures and replies without ok leave Expire unchanged, so offline use
            // continues until the seven-day window in Usable closes.
            if (string.IsNullOrEmpty(res)) return;
            if (JOk(res))
            {
                string exp = JStr(res, "expireAt");
                DateTime dt;
                // The file is saved only when a new expiry was parsed.
                if (DateTime.TryParse(exp, out dt)) { Expire = dt.ToLocalTime(); Save(); }
            }
        }
        catch (Exception ex) { Program.Log("Heartbeat: " + ex.Message); }
    }
}

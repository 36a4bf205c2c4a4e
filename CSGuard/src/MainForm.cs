/*
 * Hosts a local Node service inside a desktop window. The constructor settles a loopback port from
 * the config file, and Load then starts the bundled node.exe with the launch script. A background
 * thread polls that port until it accepts connections, then marshals to the UI thread to create or
 * reuse the WebView2 and navigate to the local URL. A full-window label covers the form during
 * startup and shows any errors. Closing the window only hides it to the tray, whose menu can
 * restart the service or quit; both paths go through StopAll. An update check runs once, eight
 * seconds after construction.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Management;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

// 客服值守控制台 - Windows 壳程序（Node 后台常驻 + WebView2 窗口）
// 作用：启动 node 后台服务，就绪后把窗口打开在 http://127.0.0.1:端口，退出时再停掉相关进程。
// 自带免安装 Node（runtime\node.exe），不依赖系统是否装了 Node。
class MainForm : Form {
  int PORT = 18800;                       // 实际端口（构造里会被 config + 占用检测 修正）
  string URL = "http://127.0.0.1:18800";  // 实际打开的地址
  WebView2 web;
  Label mask;          // 遮罩：启动中 / 出错提示
  NotifyIcon tray;     // 系统托盘：关窗口只是隐藏，托盘右键「退出」才真正结束值守

  string root;
  string nodeExe;
  Process startedProc;
  bool quitting = false;

  [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
  private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int val, int size);
  /// <summary>
  /// Asks DWM for a dark title bar with attribute 20; on a nonzero HRESULT it retries with 19 and
  /// logs both results. Exceptions are swallowed so the window still opens.
  /// </summary>
  protected override void OnHandleCreated(EventArgs e) {
    base.OnHandleCreated(e);
    try {
      int useDark = 1;
      int hr = DwmSetWindowAttribute(this.Handle, 20 /*DWMWA_USE_IMMERSIVE_DARK_MODE*/, ref useDark, 4);
      if (hr != 0) {
        int hr19 = DwmSetWindowAttribute(this.Handle, 19 /*旧版系统*/, ref useDark, 4);
        Program.Log("DWM dark 20=" + hr + " 19=" + hr19);
      }
    } catch { }
  }

  public MainForm() {
    root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
    nodeExe = Path.Combine(root, "runtime", "node.exe");

    // ---- 端口：优先读配置，若被占用则自动改成下一个空闲端口 ----
    PORT = ReadPort(root);
    if (PortInUse(PORT)) {
      int free = FindFreePort(PORT + 1);
      if (free != PORT) {
        Program.Log("端口 " + PORT + " 已被占用，自动改用 " + free);
        WritePort(root, free);
        PORT = free;
      }
    }
    URL = "http://127.0.0.1:" + PORT;

    Text = "客服值守控制台";
    StartPosition = FormStartPosition.CenterScreen;
    Size = new Size(1400, 900);
    MinimumSize = new Size(1024, 680);
    BackColor = Color.FromArgb(7, 10, 17);
    try { this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}

    mask = new Label();
    mask.Dock = DockStyle.Fill;
    mask.TextAlign = ContentAlignment.MiddleCenter;
    mask.ForeColor = Color.FromArgb(160, 175, 200);
    mask.BackColor = Color.FromArgb(7, 10, 17);
    mask.Font = new Font("Microsoft YaHei", 11F);
    mask.Text = "正在启动值守服务…";
    Controls.Add(mask);

    BuildTray();
    // StartAll runs on Load, so the mask is already showing while node starts.
    this.Load += (object s, EventArgs e) => StartAll();
    System.Windows.Forms.Timer upTimer = new System.Windows.Forms.Timer();
    upTimer.Interval = 8000;                       // 窗口打开几秒后静默查更新
    // The timer fires once: it is stopped and disposed before the update check, which gets true
    // here, while the tray's manual check passes false.
    upTimer.Tick += (object s, EventArgs e) => { upTimer.Stop(); try { upTimer.Dispose(); } catch {} Program.CheckUpdateAsync(this, true); };
    upTimer.Start();
  }

  // ---------------- 系统托盘 ----------------
  void BuildTray() {
    tray = new NotifyIcon();
    try { tray.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
    catch { tray.Icon = SystemIcons.Application; }
    tray.Text = "客服值守控制台（运行中）";
    tray.Visible = true;
    tray.DoubleClick += (object s, EventArgs e) => ShowWindow();
    var menu = new ContextMenuStrip();
    menu.Items.Add("打开控制台", null, (object s, EventArgs e) => ShowWindow());
    menu.Items.Add("打开数据目录", null, (object s, EventArgs e) => { try { Process.Start("explorer.exe", root); } catch {} });
    menu.Items.Add("重启值守服务", null, (object s, EventArgs e) => RestartService());
    menu.Items.Add("检查更新", null, (object s, EventArgs e) => Program.CheckUpdateAsync(this, false));
    menu.Items.Add(new ToolStripSeparator());
    menu.Items.Add("退出（停止值守）", null, (object s, EventArgs e) => QuitApp());
    tray.ContextMenuStrip = menu;
  }
  /// <summary>
  /// Show undoes the Hide from OnFormClosing, a minimized window is restored to Normal, then
  /// Activate brings it to the front.
  /// </summary>
  void ShowWindow() {
    Show();
    if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
    Activate();
  }
  protected override void OnFormClosing(FormClosingEventArgs e) {
    // QuitApp sets quitting before Application.Exit; otherwise a close by the user is cancelled.
    // Shutdown and logoff are let through.
    if (!quitting && e.CloseReason == CloseReason.UserClosing) {     // 关窗口只是隐藏到托盘，值守继续跑
      e.Cancel = true;
      Hide();
      try { tray.ShowBalloonTip(2500, "客服值守控制台", "已隐藏到右下角，值守继续运行。\n要彻底退出请右键这里选「退出」。", ToolTipIcon.Info); } catch {}
    } else {
      base.OnFormClosing(e);
    }
  }

  // ---------------- 配置 / 端口 ----------------
  static int ReadPort(string r) {
    try {
      string cfg = Path.Combine(r, "app", "cs_console", "config", "cs_config.json");
      if (!File.Exists(cfg)) return 18800;
      string txt = File.ReadAllText(cfg);
      var m = Regex.Match(txt, "\"port\"\\s*:\\s*([0-9]+)");
      if (m.Success) { int p = int.Parse(m.Groups[1].Value); if (p > 1024 && p < 65535) return p; }
    } catch {}
    return 18800;
  }

  /// <summary>
  /// Binds and releases a loopback listener. Any exception counts as in use, including failures
  /// unrelated to another listener.
  /// </summary>
  static bool PortInUse(int port) {
    try { TcpListener l = new TcpListener(IPAddress.Loopback, port); l.Start(); l.Stop(); return false; }
    catch { return true; }
  }

  static int FindFreePort(int start) {
    // Probes at most 50 ports and stops below 65535; for example, start 18801 checks 18801 through
    // 18850.
    for (int p = start; p < start + 50 && p < 65535; p++) { if (!PortInUse(p)) return p; }
    return start;
  }

  static void WritePort(string r, int port) {
    try {
      string cfg = Path.Combine(r, "app", "cs_console", "config", "cs_config.json");
      if (!File.Exists(cfg)) return;
      string txt = File.ReadAllText(cfg);
      // Rewrites every "port": number occurrence in the file, not only the first one ReadPort
      // reads. If the file is missing nothing is written, so the next launch probes again from the
      // default.
      txt = Regex.Replace(txt, "\"port\"\\s*:\\s*[0-9]+", "\"port\": " + port);
      File.WriteAllText(cfg, txt);
    } catch {}
  }

  // ---------------- 启动 / 停止 ----------------
  void StartAll() {
    if (!File.Exists(nodeExe)) {
      mask.Text = "找不到 runtime\\node.exe，安装可能不完整，请重新安装。";
      mask.ForeColor = Color.FromArgb(248, 113, 113);
      return;
    }
    try {
      var psi = new ProcessStartInfo();
      psi.FileName = nodeExe;
      // The script path is relative and quoted, and it resolves against WorkingDirectory, which is
      // root.
      psi.Arguments = "\"app\\_launch_watchdog.mjs\"";
      psi.WorkingDirectory = root;
      psi.UseShellExecute = false;
      psi.CreateNoWindow = true;
      psi.WindowStyle = ProcessWindowStyle.Hidden;
      startedProc = Process.Start(psi);
    } catch (Exception ex) {
      mask.Text = "启动值守服务失败：" + ex.Message;
      mask.ForeColor = Color.FromArgb(248, 113, 113);
      return;
    }

    // 后台等服务就绪，就绪后再加载页面
    ThreadStart th = delegate {
      bool ok = false;
      // Each failed round may wait up to 300 ms inside PortOpen and then sleeps 400 ms, so 150
      // rounds take at least 60 s when the port never opens.
      for (int i = 0; i < 150; i++) {                 // 最多等 60s
        if (PortOpen(PORT)) { ok = true; break; }
        Thread.Sleep(400);
      }
      // The result is marshalled to the UI thread; if the handle is gone or BeginInvoke throws,
      // the result is dropped.
      try { if (this.IsHandleCreated) this.BeginInvoke((Action)delegate { OnServerReady(ok); }); } catch {}
    };
    new Thread(th) { IsBackground = true }.Start();
  }

  void OnServerReady(bool ok) {
    if (!ok) {
      mask.Text = "值守服务启动超时。\n请检查是否有杀毒软件拦截，或点托盘菜单「重启值守服务」。";
      mask.ForeColor = Color.FromArgb(248, 113, 113);
      return;
    }
    LoadWeb();
  }

  void LoadWeb() {
    // An existing control is only renavigated. RestartService disposes and nulls web, so after a
    // restart a fresh control is built below.
    if (web != null) {
      try { web.CoreWebView2.Navigate(URL); } catch {}
      return;
    }
    web = new WebView2();
    web.Dock = DockStyle.Fill;
    Controls.Add(web);
    web.BringToFront();

    try { Directory.CreateDirectory(Path.Combine(root, "data")); } catch { }
    // The continuation runs off the UI thread, so every touch of mask or web goes through
    // BeginInvoke.
    web.EnsureCoreWebView2Async(null).ContinueWith(delegate(Task tt) {
      try { if (!this.IsHandleCreated) return; this.BeginInvoke((Action)delegate {
        if (tt.IsFaulted) {
          string msg = (tt.Exception == null) ? "unknown" : tt.Exception.GetBaseException().Message;
          mask.Text = "浏览器组件初始化失败：" + msg + "\n请安装 Microsoft Edge WebView2 运行时：打开安装目录，双击 MicrosoftEdgeWebview2Setup.exe 完成后重新打开本程序。";
          mask.Visible = true;
          Program.Log("EnsureCoreWebView2 FAILED: " + tt.Exception);
          return;
        }
        try {
          web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
          web.CoreWebView2.Settings.IsStatusBarEnabled = false;
          // Every new-window request is marked handled, so no popup WebView opens. Only absolute
          // http or https URIs are passed to the shell's default handler; anything else is
          // dropped.
          try { web.CoreWebView2.NewWindowRequested += delegate (object s2, CoreWebView2NewWindowRequestedEventArgs e2) {
            e2.Handled = true;
            try {
              Uri target;
              if (Uri.TryCreate(e2.Uri, UriKind.Absolute, out target) &&
                  (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps)) {
                Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true });
              }
            } catch {}
          }; } catch {}
          web.CoreWebView2.Navigate(URL);
          // The mask is hidden only after Navigate returns without throwing.
          mask.Visible = false;
        } catch (Exception ex) { mask.Text = "打开页面失败：" + ex.Message; mask.Visible = true; Program.Log("Navigate FAILED: " + ex); }
      }); } catch { }
    });
  }

  /// <summary>
  /// Same setup as LoadWeb but with a caller-supplied environment. It does not check
  /// IsHandleCreated, does not hook NewWindowRequested, and assumes t.Exception is non-null when
  /// faulted.
  /// </summary>
  void InitWeb(CoreWebView2Environment env) {
    web.EnsureCoreWebView2Async(env).ContinueWith(delegate (Task t) {
      try { this.BeginInvoke((Action)delegate {
        if (t.IsFaulted) {
          mask.Text = "浏览器组件初始化失败：" + t.Exception.GetBaseException().Message
            + "\n请安装 Microsoft Edge WebView2 运行时：打开安装目录，双击 MicrosoftEdgeWebview2Setup.exe 完成后重新打开本程序。";
          mask.Visible = true;
          return;
        }
        try {
          web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
          web.CoreWebView2.Settings.IsStatusBarEnabled = false;
          web.CoreWebView2.Navigate(URL);
          mask.Visible = false;
        } catch (Exception ex) { mask.Text = "打开页面失败：" + ex.Message; mask.Visible = true; }
      }); } catch {}
    });
  }

  // 重启值守服务（不退出壳窗口）
  void RestartService() {
    // Runs on the UI thread, so the 1.2 s sleep after StopAll freezes the window for that time.
    mask.Visible = true;
    mask.Text = "正在重启值守服务…";
    mask.ForeColor = Color.FromArgb(160, 175, 200);
    StopAll();
    Thread.Sleep(1200);
    if (web != null) { try { web.Dispose(); } catch {} web = null; }
    startedProc = null;
    // StartAll is posted back through a short background thread, so it runs after this handler has
    // returned.
    new Thread(delegate() { Thread.Sleep(300); try { this.BeginInvoke((Action)delegate { StartAll(); }); } catch {} }) { IsBackground = true }.Start();
  }

  void QuitApp() {
    // The flag must be set before Application.Exit so that OnFormClosing lets the close through
    // instead of hiding. Environment.Exit then ends the process even if a message loop or
    // foreground thread remains.
    quitting = true;
    try { StopAll(); } catch {}
    try { if (tray != null) tray.Visible = false; } catch {}
    try { Application.Exit(); } catch {}
    try { Environment.Exit(0); } catch {}
  }

  // 终止『启动器 + 由本程序拉起的所有子进程』：按 node 命令行里的脚本名 / cs_console 定位
  internal void StopAll() {
    try {
      using (ManagementObjectSearcher sr = new ManagementObjectSearcher(
        "SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name='node.exe'")) {
        foreach (ManagementObject mo in sr.Get()) {
          string cmd = (mo["CommandLine"] == null) ? "" : mo["CommandLine"].ToString();
          if (cmd.IndexOf("_launch_watchdog.mjs", StringComparison.OrdinalIgnoreCase) >= 0 ||
              cmd.IndexOf("_watchdog.mjs", StringComparison.OrdinalIgnoreCase) >= 0 ||
              cmd.IndexOf("cs_watch_one.mjs", StringComparison.OrdinalIgnoreCase) >= 0 ||
              cmd.IndexOf("cs_console", StringComparison.OrdinalIgnoreCase) >= 0) {
            try { Process.GetProcessById(Convert.ToInt32(mo["ProcessId"])).Kill(); } catch {}
          }
          mo.Dispose();
        }
      }
    } catch { }
    if (startedProc != null) {
      try { if (!startedProc.HasExited) startedProc.Kill(); } catch {}
      try { startedProc.Dispose(); } catch {}
    }
  }

  /// <summary>
  /// Attempts a loopback connect and waits 300 ms. A timeout, refusal or any exception returns
  /// false.
  /// </summary>
  static bool PortOpen(int port) {
    try {
      using (TcpClient c = new TcpClient()) {
        IAsyncResult ar = c.BeginConnect("127.0.0.1", port, null, null);
        if (!ar.AsyncWaitHandle.WaitOne(300)) return false;
        c.EndConnect(ar);
        return true;
      }
    } catch { return false; }
  }
}

/*
 * Shared test helpers. Kit reaches private members by reflection and makes temp directories,
 * config files and ports. TestServer answers HTTP on loopback with one fixed reply. UiThread hosts
 * a form on its own message loop. Parallel runs are turned off for the whole assembly because the
 * tests change shared static License fields, an environment variable and one registry key.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// 测试用的小工具：调私有成员、临时目录、127.0.0.1 上的应答服务器
static class Kit
{
    /// <summary>
    /// Static and instance flags together let Call serve static methods, with a null obj, and
    /// instance methods alike.
    /// </summary>
    const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

    public static object Call(Type t, object obj, string name, params object[] args)
    {
        // GetMethod by name alone throws AmbiguousMatchException for an overloaded name. Invoke
        // wraps any exception from the method in TargetInvocationException.
        return t.GetMethod(name, All).Invoke(obj, args);
    }

    public static object Field(object obj, string name)
    {
        // The lookup uses obj's runtime type, and private fields declared on a base class are not
        // found there.
        return obj.GetType().GetField(name, All).GetValue(obj);
    }

    public static string TempDir()
    {
        // The "N" format gives 32 hex digits without dashes, so every call gets a new directory.
        string d = Path.Combine(Path.GetTempPath(), "csguard-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    // 在 root 下写 app/cs_console/config/cs_config.json，返回它的路径
    public static string ConfigIn(string root, string json)
    {
        string dir = Path.Combine(root, "app", "cs_console", "config");
        Directory.CreateDirectory(dir);
        string cfg = Path.Combine(dir, "cs_config.json");
        File.WriteAllText(cfg, json);
        return cfg;
    }

    // 在 127.0.0.1 上占住一个空闲端口，Stop 之前它一直被占用
    public static TcpListener Busy(out int port)
    {
        // Port 0 lets the system pick a free port, and the actual number is read from
        // LocalEndpoint after Start.
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        port = ((IPEndPoint)l.LocalEndpoint).Port;
        return l;
    }

    public static int FreePort()
    {
        int p;
        Busy(out p).Stop();
        return p;
    }
}

// 每个请求都用同一个状态码和正文回答，并记下请求数
sealed class TestServer : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    public readonly string Url;
    /// <summary>
    /// Requests is incremented with Interlocked on the listener thread. The tests read it only
    /// after Activate or Heartbeat has returned.
    /// </summary>
    public int Requests;

    public TestServer(int status, string body)
    {
        Url = "http://127.0.0.1:" + Kit.FreePort();
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        // As a background thread, the listener does not keep the process alive. Dispose closes the
        // listener, which makes GetContext throw, and the empty catch ends the loop.
        new Thread(delegate()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext c = listener.GetContext();
                    Interlocked.Increment(ref Requests);
                    // The request itself is never read, so every request gets the same status and
                    // body.
                    byte[] b = Encoding.UTF8.GetBytes(body);
                    c.Response.StatusCode = status;
                    c.Response.ContentType = "application/json; charset=utf-8";
                    c.Response.OutputStream.Write(b, 0, b.Length);
                    c.Response.Close();
                }
            }
            catch { }
        }) { IsBackground = true }.Start();
    }

    public void Dispose() { listener.Close(); }
}

// 在自己的 STA 线程上跑窗体的消息循环；测试线程用 Do 在界面线程上操作它
sealed class UiThread : IDisposable
{
    public System.Windows.Forms.Form Form;
    readonly Thread thread;

    public UiThread(Func<System.Windows.Forms.Form> make)
    {
        // The constructor blocks until the form's Shown event fires, and throws after 20 seconds,
        // so Form is set and has a handle when it returns.
        ManualResetEvent shown = new ManualResetEvent(false);
        thread = new Thread(delegate()
        {
            Form = make();
            Form.Shown += delegate { shown.Set(); };
            System.Windows.Forms.Application.Run(Form);
        });
        // Windows Forms needs a single-threaded apartment, and the form's handle belongs to this
        // thread, which is why Do goes through Invoke.
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        if (!shown.WaitOne(20000)) throw new TimeoutException("窗体没有显示出来");
    }

    /// <summary>
    /// Invoke blocks the test thread until the delegate has run on the UI thread and returns its
    /// result.
    /// </summary>
    public T Do<T>(Func<T> f) { return (T)Form.Invoke(f); }
    public void Do(Action a) { Form.Invoke(a); }

    public static bool WaitFor(Func<bool> cond, int ms)
    {
        // Checks every 200 ms until the deadline, then once more after it, so a condition that
        // turns true at the very end still counts. With 10000 ms that is about fifty checks plus
        // the last one.
        for (DateTime end = DateTime.Now.AddMilliseconds(ms); DateTime.Now < end; Thread.Sleep(200))
            if (cond()) return true;
        return cond();
    }

    public void Dispose()
    {
        // Exceptions are swallowed, for example if the form is already gone. ExitThread ends
        // Application.Run, and Join waits at most five seconds.
        try { Do(delegate { Form.Dispose(); System.Windows.Forms.Application.ExitThread(); }); } catch { }
        thread.Join(5000);
    }
}

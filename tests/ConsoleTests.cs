/*
 * Tests the activation dialog and the main console window, each running its form on a UiThread and
 * reading private members through Kit's reflection helpers. The first test points License.Api at a
 * TestServer that answers 403. It checks that the dialog shows the server's error text and stays
 * open. The second test holds the configured port while MainForm is built, so the form must pick a
 * higher port and write it back. It then waits for the web view's text, checks how closing is
 * handled, and stops the service.
 */
using System.IO;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

public class ConsoleTests
{
    [Fact]
    public void ActivateDialogShowsTheServersRefusal()
    {
        using (TestServer srv = new TestServer(403, "{\"ok\":false,\"error\":\"卡号无效或已停用\"}"))
        using (UiThread ui = new UiThread(() => new ActivateForm()))
        {
            License.Api = srv.Url;
            Label status = (Label)Kit.Field(ui.Form, "status");
            ui.Do(delegate
            {
                ((TextBox)Kit.Field(ui.Form, "box")).Text = "abcd-1234-efgh";
                ((Button)Kit.Field(ui.Form, "btn")).PerformClick();
            });
            // The status label changes after the request returns, so the label is read on the UI
            // thread every 200 ms for up to 10 seconds.
            Assert.True(UiThread.WaitFor(() => ui.Do(() => status.Text) == "卡号无效或已停用", 10000));
            // DialogResult staying None means a refusal leaves the dialog open.
            Assert.Equal(DialogResult.None, ui.Do(() => ui.Form.DialogResult));
        }
    }

    // 配置里的端口被占用：换到下一个空闲端口并写回，启动 node.exe，网页视图显示值守页面；StopAll 停掉服务
    [Fact]
    public void ConsoleStartsTheServiceOnAFreePortAndShowsItsPage()
    {
        // License.Api points at a port nobody listens on, so licence calls made while the form
        // starts cannot reach a server.
        License.Api = "http://127.0.0.1:" + Kit.FreePort();
        int taken;
        TcpListener busy = Kit.Busy(out taken);
        string cfg = Kit.ConfigIn(System.AppDomain.CurrentDomain.BaseDirectory, "{ \"port\": " + taken + " }");
        UiThread ui;
        // The port is released in finally only after the UiThread constructor has waited for the
        // form to show, so it is taken for the whole of MainForm's startup.
        try { ui = new UiThread(() => new MainForm()); }
        finally { busy.Stop(); }
        using (ui)
        {
            int port = (int)Kit.Field(ui.Form, "PORT");
            Assert.True(port > taken);
            Assert.Equal("{ \"port\": " + port + " }", File.ReadAllText(cfg));
            Assert.True(UiThread.WaitFor(delegate
            {
                return ui.Do(delegate
                {
                    Control web = (Control)Kit.Field(ui.Form, "web");
                    return web != null && web.Controls.Count > 0 && web.Controls[0].Text.Contains("端口 " + port);
                });
            }, 30000));
            // 关窗口只隐藏到托盘；关机、注销时不拦
            FormClosingEventArgs user = new FormClosingEventArgs(CloseReason.UserClosing, false), shutdown = new FormClosingEventArgs(CloseReason.WindowsShutDown, false);
            ui.Do(delegate { Kit.Call(typeof(MainForm), ui.Form, "OnFormClosing", user); Kit.Call(typeof(MainForm), ui.Form, "OnFormClosing", shutdown); });
            Assert.True(user.Cancel);
            Assert.False(shutdown.Cancel);
            ui.Do(delegate { Kit.Call(typeof(MainForm), ui.Form, "StopAll"); });
            // PortOpen turning false shows that StopAll really ended whatever was listening on the
            // port.
            Assert.True(UiThread.WaitFor(() => !(bool)Kit.Call(typeof(MainForm), null, "PortOpen", port), 5000));
            // Writes 18800 back into the config in the base directory, so the next run starts from
            // that value again.
            Kit.Call(typeof(MainForm), null, "WritePort", System.AppDomain.CurrentDomain.BaseDirectory, 18800);
            ui.Do(delegate { ((NotifyIcon)Kit.Field(ui.Form, "tray")).Dispose(); });
        }
    }
}

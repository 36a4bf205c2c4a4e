// 替身：代替 Microsoft Edge WebView2 控件（Windows 上的渲染器，这里没有）。
// 命名空间与真包相同，只有 MainForm 用到的成员；Navigate 真的下载页面，把去掉标签的文字显示在只读文本框里。
using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// The environment argument is ignored and the returned task is already complete, unlike
        /// WebView2, where this call starts the browser process asynchronously with the given
        /// environment.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(true);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment { }

    /// <summary>
    /// Setting these flags changes nothing here, whereas WebView2 uses them to hide its context
    /// menu and status bar.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
        public string Uri { get; set; }
    }

    public class CoreWebView2
    {
        readonly TextBox view;
        readonly CoreWebView2Settings settings = new CoreWebView2Settings();

        internal CoreWebView2(Control host)
        {
            view = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
            host.Controls.Add(view);
        }

        public CoreWebView2Settings Settings { get { return settings; } }

        // 纯文字视图里没有链接可点，不会请求新窗口
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested { add { } remove { } }

        public void Navigate(string uri)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                string text;
                try
                {
                    using (WebClient wc = new WebClient())
                    {
                        wc.Encoding = Encoding.UTF8;
                        string html = Regex.Replace(wc.DownloadString(uri), "<[^>]*>", "\n");
                        text = Regex.Replace(WebUtility.HtmlDecode(html), @"\s*\n\s*", "\r\n").Trim();
                    }
                }
                catch (Exception ex) { text = ex.Message; }
                try { view.BeginInvoke((Action)delegate { view.Text = text; }); } catch { }
            });
        }
    }
}

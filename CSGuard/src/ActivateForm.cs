/*
 * Shows a fixed-size dialog where the user types a card number. The activation runs on a
 * background thread so the window stays responsive. The form checks only that the trimmed text has
 * at least eight characters; License.Activate then trims, uppercases and checks it again before
 * posting to the server. A null result from Activate means success: the form shows the new expiry
 * date, waits about 0.9 seconds and closes with DialogResult.OK. Any other result is shown in red,
 * and the button is re-enabled for another try.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

class ActivateForm : Form
{
    TextBox box;
    Label status;
    Button btn;

    public ActivateForm()
    {
        Text = "激活客服值守控制台";
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(560, 436);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Color.FromArgb(9, 13, 20);
        ForeColor = Color.FromArgb(232, 236, 244);
        Font = new Font("Microsoft YaHei", 9.5F);
        // If the icon cannot be extracted, the failure is ignored and the dialog opens with the
        // default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        Label title = new Label();
        title.Text = "激活后才能使用值守功能";
        title.Font = new Font("Microsoft YaHei", 15F, FontStyle.Bold);
        title.ForeColor = Color.FromArgb(232, 236, 244);
        title.SetBounds(34, 28, 480, 34);
        Controls.Add(title);

        Label sub = new Label();
        sub.Text = "请输入购买时拿到的卡号，一张卡绑定一台电脑。";
        sub.ForeColor = Color.FromArgb(139, 152, 171);
        sub.SetBounds(34, 66, 480, 22);
        Controls.Add(sub);

        Label keyLbl = new Label();
        keyLbl.Text = "卡号";
        keyLbl.ForeColor = Color.FromArgb(139, 152, 171);
        keyLbl.SetBounds(34, 112, 60, 22);
        Controls.Add(keyLbl);

        box = new TextBox();
        box.SetBounds(34, 136, 488, 32);
        box.Font = new Font("Consolas", 12F);
        box.BackColor = Color.FromArgb(16, 23, 34);
        box.ForeColor = Color.FromArgb(232, 236, 244);
        box.BorderStyle = BorderStyle.FixedSingle;
        // Uppercasing the input here matches the ToUpper that Activate applies, so the text the
        // user sees is the text that gets sent.
        box.CharacterCasing = CharacterCasing.Upper;
        Controls.Add(box);

        btn = new Button();
        btn.Text = "立即激活";
        btn.SetBounds(34, 186, 488, 42);
        btn.BackColor = Color.FromArgb(61, 139, 253);
        btn.ForeColor = Color.White;
        btn.FlatStyle = FlatStyle.Flat;
        btn.FlatAppearance.BorderSize = 0;
        btn.Font = new Font("Microsoft YaHei", 11F, FontStyle.Bold);
        btn.Click += delegate { DoActivate(); };
        Controls.Add(btn);

        status = new Label();
        status.SetBounds(34, 238, 488, 44);
        status.ForeColor = Color.FromArgb(245, 158, 11);
        Controls.Add(status);

        Label machineLbl = new Label();
        machineLbl.Text = "本机机器码（报给客服）：" + License.MachineId();
        machineLbl.ForeColor = Color.FromArgb(96, 110, 130);
        machineLbl.Font = new Font("Consolas", 8F);
        machineLbl.SetBounds(34, 300, 488, 20);
        machineLbl.Cursor = Cursors.Hand;
        // The machine ID comes from License's cached value. Clipboard errors are swallowed, so a
        // failed copy does nothing instead of crashing the dialog.
        machineLbl.Click += delegate { try { Clipboard.SetText(License.MachineId()); status.Text = "机器码已复制"; } catch { } };
        Controls.Add(machineLbl);

        Label contactLbl = new Label();
        contactLbl.Text = "遇到问题请加微信 demo_support\n或发邮件 support@support.example";
        contactLbl.ForeColor = Color.FromArgb(96, 110, 130);
        contactLbl.SetBounds(34, 330, 492, 44);
        Controls.Add(contactLbl);
    }

    void DoActivate()
    {
        string k = box.Text == null ? "" : box.Text.Trim();
        // An entry of eight characters passes this check, while one of seven stops here without
        // any network call.
        if (k.Length < 8) { status.Text = "卡号看起来不完整，请检查"; return; }
        // Disabling the button stops a second activation thread from starting while one is still
        // running.
        btn.Enabled = false;
        btn.Text = "激活中…";
        status.Text = "正在连接授权服务器…";
        new Thread(delegate()
        {
            string err = null;
            // Exceptions from Activate are turned into a message, so the UI update below always
            // runs with either null or an error text.
            try { err = License.Activate(k); }
            catch (Exception ex) { err = "激活失败：" + ex.Message; }
            try
            {
                // Controls may only be changed on the thread that created them, so the result is
                // passed back with BeginInvoke. If the form's handle is already gone, BeginInvoke
                // throws and the catch drops the result.
                this.BeginInvoke((Action)delegate()
                {
                    btn.Enabled = true;
                    btn.Text = "立即激活";
                    if (err == null)
                    {
                        status.ForeColor = Color.FromArgb(34, 197, 94);
                        status.Text = "激活成功！有效期至 " + License.Expire.ToString("yyyy-MM-dd") + "，正在进入…";
                        // A separate thread does the delay, so the success text stays visible
                        // without blocking the UI thread. Setting DialogResult to OK is what lets
                        // Run go on to open the main window.
                        new Thread(delegate() { Thread.Sleep(900); try { this.BeginInvoke((Action)delegate() { this.DialogResult = DialogResult.OK; this.Close(); }); } catch { } })
                        { IsBackground = true }.Start();
                    }
                    else
                    {
                        status.ForeColor = Color.FromArgb(248, 113, 113);
                        status.Text = err;
                    }
                });
            }
            catch { }
        })
        { IsBackground = true }.Start();
    }
}

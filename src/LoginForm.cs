/*
 * Login window that, at construction, replaces the designer layout with a brand panel on the left
 * and, on the right, custom tab buttons over two panels of fields. The designer TabControl is
 * hidden but still holds the login mode: the tab-switch actions set its SelectedIndex, and
 * btnLogin_Click reads it to choose a phone login (way 2) or a name login (way 1). The login call
 * runs on a worker thread. A single returned account proceeds directly, and several accounts go
 * through AccountSelectForm. HandleLoginSuccessAsync then stores the token, loads config and user
 * info, records the login, sets Program.PendingForm to a new MainForm and closes this form. Every
 * failure ends up as text in lblError.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using ScaleTool.Api;
using ScaleTool.Core;
using ScaleTool.Http;
using ScaleTool.Models;
using AppContext = ScaleTool.Core.AppContext;

namespace ScaleTool
{
    /// <summary>
    /// 登录窗口，支持手机号登录和用户名登录两种方式。
    /// 登录成功后会打开主窗口。
    /// </summary>
    public partial class LoginForm : Form
    {
        /// <summary>
        /// 使用嵌入程序集的ICO初始化窗体，并优化界面。
        /// </summary>
        public LoginForm()
        {
            // Must run first, because OptimizeUI moves and restyles the controls created here.
            InitializeComponent();
            try
            {
                // A missing resource returns a null stream and the default icon is kept. Any
                // exception from reading the icon is swallowed.
                var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ScaleTool.Resources.logo.ico");
                if (stream != null)
                {
                    Icon = new Icon(stream);
                }
            }
            catch
            {
            }
            OptimizeUI();
        }

        /// <summary>
        /// 按「工具箱」登录框的样式重构界面。
        /// </summary>
        private void OptimizeUI()
        {
            // Pressing Enter in any field triggers btnLogin_Click.
            AcceptButton = btnLogin;
            // Overrides the designer's 400x378 size. The coordinates below assume this width:
            // brand strip at x 0 to 180, content at x 200 to 540.
            ClientSize = new Size(560, 412);

            // 左侧品牌区
            var brandPanel = new Panel
            {
                Size = new Size(180, 412),
                Location = new Point(0, 0),
                BackColor = Color.FromArgb(42, 47, 69)
            };
            brandPanel.Controls.Add(new Label
            {
                Text = "工具箱",
                Font = new Font("Microsoft YaHei", 20F, FontStyle.Bold),
                ForeColor = Color.White,
                Size = new Size(160, 48),
                Location = new Point(10, 155),
                TextAlign = ContentAlignment.MiddleCenter
            });
            brandPanel.Controls.Add(new Label
            {
                Text = "星禾进销存",
                Font = new Font("Microsoft YaHei", 9F),
                ForeColor = Color.FromArgb(140, 150, 180),
                Size = new Size(160, 24),
                Location = new Point(10, 207),
                TextAlign = ContentAlignment.MiddleCenter
            });
            brandPanel.Controls.Add(new Panel
            {
                Size = new Size(36, 3),
                Location = new Point(72, 237),
                BackColor = Color.FromArgb(24, 144, 255)
            });
            Controls.Add(brandPanel);
            // Keeps the brand strip drawn above any overlapping control.
            brandPanel.BringToFront();

            // The tab control is hidden rather than removed because its SelectedIndex is still the
            // login-mode flag. PlaceField moves its labels and text boxes into the new panels,
            // because adding a control to another parent removes it from its old one.
            lblTitle.Visible = false;
            tabControl.Visible = false;

            var blue = Color.FromArgb(24, 144, 255);
            var grayText = Color.FromArgb(150, 150, 150);

            Controls.Add(new Label
            {
                Text = "欢迎登录",
                Font = new Font("Microsoft YaHei", 15F, FontStyle.Bold),
                ForeColor = Color.FromArgb(42, 47, 69),
                Size = new Size(340, 38),
                Location = new Point(200, 36),
                TextAlign = ContentAlignment.MiddleLeft
            });

            // 标签页标签
            var btnTabPhone = MakeTabButton("手机号登录", new Point(200, 85), 104);
            var btnTabName = MakeTabButton("账号登录", new Point(312, 85), 85);
            btnTabPhone.ForeColor = blue;
            Controls.Add(btnTabPhone);
            Controls.Add(btnTabName);

            // Sits at y 113, just below the 26px-high tab buttons that start at y 85.
            var tabUnderline = new Panel
            {
                Size = new Size(104, 2),
                Location = new Point(200, 113),
                BackColor = blue
            };
            Controls.Add(tabUnderline);

            // 表单区
            var labelFont = new Font("Microsoft YaHei", 9F);
            var inputFont = new Font("Microsoft YaHei", 11F);
            var labelColor = Color.FromArgb(100, 110, 130);
            var inputBg = Color.FromArgb(246, 247, 250);

            // Both field panels share one location. The switch actions keep exactly one of them
            // visible.
            var pnlPhone = new Panel
            {
                Size = new Size(340, 200),
                Location = new Point(200, 118),
                BackColor = Color.White
            };
            // Each field takes a 20px label at y and a 34px box at y + 22. The phone fields
            // therefore span 0 to 56 and 74 to 130.
            PlaceField(pnlPhone, lblPhone, txtPhone, labelFont, inputFont, labelColor, inputBg, 0, 340);
            PlaceField(pnlPhone, lblPhonePassword, txtPhonePassword, labelFont, inputFont, labelColor, inputBg, 74, 340);

            var pnlName = new Panel
            {
                Size = new Size(340, 200),
                Location = new Point(200, 118),
                BackColor = Color.White,
                Visible = false
            };
            PlaceField(pnlName, lblUsername, txtUsername, labelFont, inputFont, labelColor, inputBg, 0, 340);
            PlaceField(pnlName, lblNamePassword, txtNamePassword, labelFont, inputFont, labelColor, inputBg, 66, 340);
            // Tighter 66px spacing fits three fields: the last box spans 162 to 196 inside the
            // 200px panel.
            PlaceField(pnlName, lblSupermarketName, txtSupermarketName, labelFont, inputFont, labelColor, inputBg, 140, 340);

            Controls.Add(pnlPhone);
            Controls.Add(pnlName);

            // 蓝色登录按钮
            btnLogin.Location = new Point(200, 328);
            btnLogin.Size = new Size(340, 44);
            btnLogin.Font = new Font("Microsoft YaHei", 12F, FontStyle.Bold);

            lblError.Location = new Point(200, 380);
            lblError.Size = new Size(340, 22);
            lblError.Font = new Font("Microsoft YaHei", 9F);
            lblError.TextAlign = ContentAlignment.MiddleLeft;

            // 标签页切换
            Action switchPhone = () =>
            {
                pnlPhone.Visible = true;
                pnlName.Visible = false;
                btnTabPhone.ForeColor = blue;
                btnTabName.ForeColor = grayText;
                tabUnderline.Location = new Point(200, 113);
                tabUnderline.Width = 104;
                // btnLogin_Click reads this index. Changing only the visible panel would send the
                // wrong login way.
                tabControl.SelectedIndex = 0;
            };
            Action switchName = () =>
            {
                pnlPhone.Visible = false;
                pnlName.Visible = true;
                btnTabPhone.ForeColor = grayText;
                btnTabName.ForeColor = blue;
                tabUnderline.Location = new Point(312, 113);
                tabUnderline.Width = 85;
                tabControl.SelectedIndex = 1;
            };
            btnTabPhone.Click += (s, e) => switchPhone();
            btnTabName.Click += (s, e) => switchName();
            // Starts in phone mode, which matches the designer's initial tab index 0.
            switchPhone();

            // 登录按钮hover
            btnLogin.MouseEnter += (s, e) => { if (btnLogin.Enabled) btnLogin.BackColor = Color.FromArgb(64, 169, 255); };
            btnLogin.MouseLeave += (s, e) => btnLogin.BackColor = blue;
        }

        /// <summary>
        /// 构造标签页标签按钮（无边框、无背景）。
        /// </summary>
        private static Button MakeTabButton(string text, Point loc, int width)
        {
            // MouseOverBackColor and MouseDownBackColor are white, so the flat buttons keep a
            // plain look. TabStop false makes keyboard Tab skip them.
            return new Button
            {
                Text = text,
                Font = new Font("Microsoft YaHei", 10F),
                ForeColor = Color.FromArgb(150, 150, 150),
                BackColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(width, 26),
                Location = loc,
                Cursor = Cursors.Hand,
                TabStop = false,
                FlatAppearance = { BorderSize = 0, MouseOverBackColor = Color.White, MouseDownBackColor = Color.White }
            };
        }

        /// <summary>
        /// 放置一个「标签 + 输入框」组合。
        /// </summary>
        private static void PlaceField(Panel parent, Label lbl, TextBox txt,
            Font labelFont, Font inputFont, Color labelColor, Color inputBg, int y, int width)
        {
            // Re-parents the pair into parent and stacks the box 22px below the label top, both at
            // the full width.
            lbl.Font = labelFont;
            lbl.ForeColor = labelColor;
            lbl.Location = new Point(0, y);
            lbl.Size = new Size(width, 20);
            lbl.TextAlign = ContentAlignment.MiddleLeft;
            txt.Font = inputFont;
            txt.Location = new Point(0, y + 22);
            txt.Size = new Size(width, 34);
            txt.BorderStyle = BorderStyle.FixedSingle;
            txt.BackColor = inputBg;
            parent.Controls.Add(lbl);
            parent.Controls.Add(txt);
        }

        /// <summary>
        /// 窗口加载事件处理。
        /// </summary>
        private void LoginForm_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// 登录按钮点击事件处理（异步）。
        /// 根据当前选中的登录方式获取登录参数并验证，然后调用API进行登录。
        /// 返回多个账号时弹出账号选择窗口，选定后加载数据并打开主窗口。
        /// </summary>
        private async void btnLogin_Click(object sender, EventArgs e)
        {
            // Clears the message from any earlier attempt before validating again.
            lblError.Visible = false;

            object loginForm;
            string error;
            // Index 0 is phone mode. Usernames, phones and shop names are trimmed, but passwords
            // are sent exactly as typed.
            if (tabControl.SelectedIndex == 0)
            {
                string phone = txtPhone.Text.Trim();
                string phonePassword = txtPhonePassword.Text;
                if (!LoginValidator.ValidatePhone(phone, phonePassword, out error))
                {
                    ShowError(error);
                    return;
                }
                // The anonymous object is passed as-is to UserApi.SigninLogin. Only the phone
                // branch sets way = 2.
                loginForm = new { way = 2, phone = phone, password = phonePassword };
            }
            else
            {
                string username = txtUsername.Text.Trim();
                string namePassword = txtNamePassword.Text;
                string supermarketName = txtSupermarketName.Text.Trim();
                if (!LoginValidator.ValidateName(username, namePassword, supermarketName, out error))
                {
                    ShowError(error);
                    return;
                }
                loginForm = new { way = 1, name = username, password = namePassword, supermarket_name = supermarketName };
            }

            // 执行登录
            btnLogin.Enabled = false;
            // The button is already disabled above, so a second click can't start a parallel
            // request.
            btnLogin.Text = "登录中...";
            try
            {
                // Task.Run keeps the UI responsive during the request. The await resumes on the UI
                // thread, so the control updates after it are allowed.
                List<LoginAccount> accounts = await Task.Run(() => UserApi.SigninLogin(loginForm));
                // The button is restored before branching, so the empty-result and cancel paths
                // leave it usable. HandleLoginSuccessAsync disables it again.
                btnLogin.Enabled = true;
                btnLogin.Text = "登  录";

                // A null or empty list counts as a failed login.
                if (accounts == null || accounts.Count == 0)
                {
                    ShowError("登录失败：未返回账号");
                    return;
                }
                // With exactly one account the selection dialog is skipped.
                if (accounts.Count == 1)
                {
                    await this.HandleLoginSuccessAsync(accounts[0].token);
                    return;
                }
                // The using block disposes the dialog after ShowDialog returns. If it is closed
                // without a pick, nothing happens and the form stays ready for another attempt.
                using (var select = new AccountSelectForm(accounts))
                {
                    // Also rejects an OK result whose token is null or empty.
                    if (select.ShowDialog(this) == DialogResult.OK && !string.IsNullOrEmpty(select.SelectedToken))
                    {
                        await this.HandleLoginSuccessAsync(select.SelectedToken);
                    }
                }
            }
            catch (Exception ex)
            {
                // Besides SigninLogin failures, this also catches anything HandleLoginSuccessAsync
                // lets escape, such as an exception from Storage.SaveToken, which runs outside
                // that method's own try.
                btnLogin.Enabled = true;
                btnLogin.Text = "登  录";
                HandleLoginException(ex);
            }
        }

        /// <summary>
        /// The token is saved and placed in AppContext before the follow-up calls, which run after
        /// it is set.
        /// </summary>
        private async Task HandleLoginSuccessAsync(string token)
        {
            Storage.SaveToken(token);
            AppContext.Token = token;

            btnLogin.Enabled = false;
            btnLogin.Text = "正在加载...";
            try
            {
                // The three calls run in order on one worker thread. If one throws, the later ones
                // are skipped and the catch below handles the exception.
                await Task.Run(() =>
                {
                    AppContext.Config = SupermarketApi.GetConfig();
                    AppContext.UserInfo = UserApi.GetUserInfo();
                    UserApi.LoginRecord();
                });
                // MainForm is built on the UI thread after the await. A null UserInfo gives an
                // empty name.
                Program.PendingForm = new MainForm(AppContext.UserInfo != null ? AppContext.UserInfo.name : "");
                Close();
            }
            catch (Exception ex)
            {
                btnLogin.Enabled = true;
                btnLogin.Text = "登  录";
                HandleLoginException(ex);
            }
        }

        /// <summary>
        /// Only a TokenExpiredException also clears the stored authentication through
        /// AppContext.ClearAuth. Every case shows the exception message, with a fixed fallback text
        /// when ex or its message is null.
        /// </summary>
        private void HandleLoginException(Exception ex)
        {
            if (ex is TokenExpiredException)
            {
                AppContext.ClearAuth();
                ShowError(ex.Message);
            }
            else if (ex is ApiException)
            {
                ShowError(ex.Message);
            }
            else
            {
                ShowError(ex?.Message ?? "登录失败");
            }
        }

        /// <summary>
        /// 在错误标签上显示错误信息。
        /// </summary>
        private void ShowError(string msg)
        {
            // lblError starts hidden and is hidden again at the start of each login attempt.
            lblError.Text = msg;
            lblError.Visible = true;
        }
    }
}

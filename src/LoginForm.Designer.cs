using System.Drawing;
using System.Windows.Forms;

namespace ScaleTool
{
    partial class LoginForm
    {
        private System.ComponentModel.IContainer components = null;
        private Label lblTitle;
        private TabControl tabControl;
        private TabPage tabPhone;
        private Label lblPhone;
        private TextBox txtPhone;
        private Label lblPhonePassword;
        private TextBox txtPhonePassword;
        private TabPage tabName;
        private Label lblUsername;
        private TextBox txtUsername;
        private Label lblNamePassword;
        private TextBox txtNamePassword;
        private Label lblSupermarketName;
        private TextBox txtSupermarketName;
        private Button btnLogin;
        private Label lblError;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.lblTitle = new System.Windows.Forms.Label();
            this.tabControl = new System.Windows.Forms.TabControl();
            this.tabPhone = new System.Windows.Forms.TabPage();
            this.lblPhone = new System.Windows.Forms.Label();
            this.txtPhone = new System.Windows.Forms.TextBox();
            this.lblPhonePassword = new System.Windows.Forms.Label();
            this.txtPhonePassword = new System.Windows.Forms.TextBox();
            this.tabName = new System.Windows.Forms.TabPage();
            this.lblUsername = new System.Windows.Forms.Label();
            this.txtUsername = new System.Windows.Forms.TextBox();
            this.lblNamePassword = new System.Windows.Forms.Label();
            this.txtNamePassword = new System.Windows.Forms.TextBox();
            this.lblSupermarketName = new System.Windows.Forms.Label();
            this.txtSupermarketName = new System.Windows.Forms.TextBox();
            this.btnLogin = new System.Windows.Forms.Button();
            this.lblError = new System.Windows.Forms.Label();
            this.tabControl.SuspendLayout();
            this.tabPhone.SuspendLayout();
            this.tabName.SuspendLayout();
            this.SuspendLayout();
            //
            // lblTitle
            //
            this.lblTitle.Text = "传 秤 工 具";
            this.lblTitle.Font = new System.Drawing.Font("Microsoft YaHei", 18F, System.Drawing.FontStyle.Bold);
            this.lblTitle.ForeColor = System.Drawing.Color.FromArgb(42, 47, 69);
            this.lblTitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lblTitle.Location = new System.Drawing.Point(20, 20);
            this.lblTitle.Size = new System.Drawing.Size(340, 50);
            //
            // tabControl
            //
            this.tabControl.Name = "tabControl";
            this.tabControl.Location = new System.Drawing.Point(35, 85);
            this.tabControl.Size = new System.Drawing.Size(300, 195);
            this.tabControl.Controls.Add(this.tabPhone);
            this.tabControl.Controls.Add(this.tabName);
            //
            // tabPhone
            //
            this.tabPhone.Name = "tabPhone";
            this.tabPhone.Text = "手机号登录";
            this.tabPhone.Padding = new System.Windows.Forms.Padding(3);
            this.lblPhone.Text = "手机号";
            this.lblPhone.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.lblPhone.Location = new System.Drawing.Point(10, 25);
            this.lblPhone.Size = new System.Drawing.Size(60, 26);
            //
            // txtPhone
            //
            this.txtPhone.Name = "txtPhone";
            this.txtPhone.MaxLength = 11;
            this.txtPhone.Location = new System.Drawing.Point(80, 25);
            this.txtPhone.Size = new System.Drawing.Size(200, 26);
            this.lblPhonePassword.Text = "密码";
            this.lblPhonePassword.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.lblPhonePassword.Location = new System.Drawing.Point(10, 70);
            this.lblPhonePassword.Size = new System.Drawing.Size(60, 26);
            this.txtPhonePassword.Name = "txtPhonePassword";
            this.txtPhonePassword.PasswordChar = '*';
            this.txtPhonePassword.Location = new System.Drawing.Point(80, 70);
            this.txtPhonePassword.Size = new System.Drawing.Size(200, 26);
            this.tabPhone.Controls.Add(this.lblPhone);
            this.tabPhone.Controls.Add(this.txtPhone);
            this.tabPhone.Controls.Add(this.lblPhonePassword);
            this.tabPhone.Controls.Add(this.txtPhonePassword);
            //
            // tabName
            //
            this.tabName.Name = "tabName";
            this.tabName.Text = "账号登录";
            this.tabName.Padding = new System.Windows.Forms.Padding(3);
            this.lblUsername.Text = "账号";
            this.lblUsername.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.lblUsername.Location = new System.Drawing.Point(10, 15);
            this.lblUsername.Size = new System.Drawing.Size(60, 26);
            this.txtUsername.Name = "txtUsername";
            this.txtUsername.Location = new System.Drawing.Point(80, 15);
            this.txtUsername.Size = new System.Drawing.Size(200, 26);
            this.lblNamePassword.Text = "密码";
            this.lblNamePassword.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.lblNamePassword.Location = new System.Drawing.Point(10, 55);
            this.lblNamePassword.Size = new System.Drawing.Size(60, 26);
            this.txtNamePassword.Name = "txtNamePassword";
            this.txtNamePassword.PasswordChar = '*';
            this.txtNamePassword.Location = new System.Drawing.Point(80, 55);
            this.txtNamePassword.Size = new System.Drawing.Size(200, 26);
            this.lblSupermarketName.Text = "店铺名";
            this.lblSupermarketName.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.lblSupermarketName.Location = new System.Drawing.Point(10, 95);
            this.lblSupermarketName.Size = new System.Drawing.Size(60, 26);
            this.txtSupermarketName.Name = "txtSupermarketName";
            this.txtSupermarketName.Location = new System.Drawing.Point(80, 95);
            this.txtSupermarketName.Size = new System.Drawing.Size(200, 26);
            this.tabName.Controls.Add(this.lblUsername);
            this.tabName.Controls.Add(this.txtUsername);
            this.tabName.Controls.Add(this.lblNamePassword);
            this.tabName.Controls.Add(this.txtNamePassword);
            this.tabName.Controls.Add(this.lblSupermarketName);
            this.tabName.Controls.Add(this.txtSupermarketName);
            //
            // btnLogin
            //
            this.btnLogin.Name = "btnLogin";
            this.btnLogin.Text = "登  录";
            this.btnLogin.Font = new System.Drawing.Font("Microsoft YaHei", 12F, System.Drawing.FontStyle.Bold);
            this.btnLogin.BackColor = System.Drawing.Color.FromArgb(24, 144, 255);
            this.btnLogin.ForeColor = System.Drawing.Color.White;
            this.btnLogin.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnLogin.FlatAppearance.BorderSize = 0;
            this.btnLogin.Location = new System.Drawing.Point(105, 295);
            this.btnLogin.Size = new System.Drawing.Size(190, 42);
            this.btnLogin.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnLogin.Click += new System.EventHandler(this.btnLogin_Click);
            //
            // lblError
            //
            this.lblError.Name = "lblError";
            this.lblError.ForeColor = System.Drawing.Color.Crimson;
            this.lblError.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lblError.Location = new System.Drawing.Point(35, 340);
            this.lblError.Size = new System.Drawing.Size(300, 24);
            this.lblError.Visible = false;
            //
            // LoginForm
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(400, 378);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.BackColor = System.Drawing.Color.White;
            this.Text = "星禾工具箱 - 登录";
            this.Controls.Add(this.lblTitle);
            this.Controls.Add(this.tabControl);
            this.Controls.Add(this.btnLogin);
            this.Controls.Add(this.lblError);
            this.Load += new System.EventHandler(this.LoginForm_Load);
            this.tabControl.ResumeLayout(false);
            this.tabPhone.ResumeLayout(false);
            this.tabName.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}

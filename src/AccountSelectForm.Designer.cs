using System.Drawing;
using System.Windows.Forms;

namespace ScaleTool
{
    partial class AccountSelectForm
    {
        private System.ComponentModel.IContainer components = null;
        private Label lblTitle;
        private FlowLayoutPanel pnlList;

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
            this.pnlList = new System.Windows.Forms.FlowLayoutPanel();
            this.SuspendLayout();
            // 
            // lblTitle
            // 
            this.lblTitle.Text = "选择登录账号";
            this.lblTitle.Font = new System.Drawing.Font("Microsoft YaHei", 14F, System.Drawing.FontStyle.Bold);
            this.lblTitle.ForeColor = System.Drawing.Color.FromArgb(42, 47, 69);
            this.lblTitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lblTitle.Location = new System.Drawing.Point(0, 15);
            this.lblTitle.Size = new System.Drawing.Size(800, 40);
            // 
            // pnlList
            // 
            this.pnlList.Name = "pnlList";
            this.pnlList.Location = new System.Drawing.Point(20, 70);
            this.pnlList.Size = new System.Drawing.Size(760, 410);
            this.pnlList.AutoScroll = true;
            this.pnlList.BackColor = System.Drawing.Color.FromArgb(248, 249, 252);
            this.pnlList.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.pnlList.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
            this.pnlList.WrapContents = true;
            this.pnlList.Padding = new System.Windows.Forms.Padding(10);
            // 
            // AccountSelectForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 500);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "选择登录账号";
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.lblTitle);
            this.Controls.Add(this.pnlList);
            this.ResumeLayout(false);
        }
    }
}

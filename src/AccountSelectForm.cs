/*
 * Shows a dialog with one clickable card per login account in a wrapping, scrolling flow panel and
 * reports the token of the account the user picks. The constructor builds every card once. Each
 * card shows a logo downloaded in the background, the account name, the supermarket name and the
 * first role. A click on the card or any of its child controls goes to PickAccount, which sets
 * SelectedToken, sets DialogResult to OK and closes the form. A caller such as LoginForm shows the
 * dialog modally and reads SelectedToken only after ShowDialog returns OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;
using ScaleTool.Models;

namespace ScaleTool
{
    /// <summary>
    /// 账号选择弹窗
    /// </summary>
    public partial class AccountSelectForm : Form
    {
        /// <summary>
        /// Shared by every card: CardSize sets the card bounds, and the logo is centred and the
        /// label widths are sized from it.
        /// </summary>
        private static readonly System.Drawing.Color CardBg = System.Drawing.Color.White;
        private static readonly System.Drawing.Color CardHoverBg = System.Drawing.Color.FromArgb(235, 242, 255);
        private static readonly System.Drawing.Size CardSize = new System.Drawing.Size(180, 120);
        private static readonly System.Drawing.Size CardMargin = new System.Drawing.Size(10, 10);
        /// <summary>
        /// Used with CardSize to centre the logo horizontally: (180 - 60) / 2 = 60.
        /// </summary>
        private static readonly System.Drawing.Size LogoSize = new System.Drawing.Size(60, 60);

        /// <summary>
        /// Never null after construction. A null list becomes an empty one, which opens the dialog
        /// with no cards.
        /// </summary>
        private readonly List<LoginAccount> _accounts;

        /// <summary>
        /// Stays null until a card is picked. It is also null when the picked account's token is
        /// null.
        /// </summary>
        public string SelectedToken { get; private set; }

        public AccountSelectForm(List<LoginAccount> accounts)
        {
            // Must run before RenderAccountCards, because pnlList is created here.
            InitializeComponent();
            _accounts = accounts ?? new List<LoginAccount>();
            RenderAccountCards();
        }

        private void RenderAccountCards()
        {
            // Clears any previous cards. The Suspend/Resume pair makes the flow panel lay out all
            // cards in one pass instead of once per added card.
            pnlList.Controls.Clear();
            pnlList.SuspendLayout();
            foreach (LoginAccount account in _accounts)
            {
                pnlList.Controls.Add(this.BuildCard(account));
            }
            pnlList.ResumeLayout();
        }

        private System.Windows.Forms.Panel BuildCard(LoginAccount account)
        {
            // BorderStyle is None because the Paint handler below draws the border. The margin
            // uses CardMargin.Width for the left and right sides and CardMargin.Height for the top
            // and bottom.
            var card = new System.Windows.Forms.Panel
            {
                Size = CardSize,
                BackColor = CardBg,
                BorderStyle = System.Windows.Forms.BorderStyle.None,
                Cursor = System.Windows.Forms.Cursors.Hand,
                Margin = new System.Windows.Forms.Padding(CardMargin.Width, CardMargin.Height, CardMargin.Width, CardMargin.Height)
            };
            // The click handlers capture the account directly, so nothing in this class reads Tag
            // back.
            card.Tag = account;

            // 绘制灰色边框
            card.Paint += (s, e) =>
            {
                var g = e.Graphics;
                System.Windows.Forms.ControlPaint.DrawBorder(g, card.ClientRectangle,
                    System.Drawing.Color.FromArgb(230, 230, 230), 1, System.Windows.Forms.ButtonBorderStyle.Solid,
                    System.Drawing.Color.FromArgb(230, 230, 230), 1, System.Windows.Forms.ButtonBorderStyle.Solid,
                    System.Drawing.Color.FromArgb(230, 230, 230), 1, System.Windows.Forms.ButtonBorderStyle.Solid,
                    System.Drawing.Color.FromArgb(230, 230, 230), 1, System.Windows.Forms.ButtonBorderStyle.Solid);
            };

            // Worked example: logo at x = 60, y 10 to 70 inside the 180x120 card.
            int logoX = (CardSize.Width - LogoSize.Width) / 2;
            var pic = new System.Windows.Forms.PictureBox
            {
                Location = new System.Drawing.Point(logoX, 10),
                Size = LogoSize,
                SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom,
                BackColor = System.Drawing.Color.FromArgb(240, 242, 247),
                Cursor = System.Windows.Forms.Cursors.Hand
            };
            // Returns immediately. The picture box shows only its gray background until the image
            // arrives, and stays that way if the URL is empty or the download fails.
            LoadLogoAsync(pic, account.supermarket_logo);

            // The labels stack below the logo: name at y 72 to 90, supermarket at 90 to 105, role
            // at 105 to 119. All sit at x 5 and are 170 wide, which leaves a 5px side margin.
            var lblName = new System.Windows.Forms.Label
            {
                Text = account.name ?? "",
                Font = new System.Drawing.Font("Microsoft YaHei", 10F, System.Drawing.FontStyle.Bold),
                ForeColor = System.Drawing.Color.FromArgb(42, 47, 69),
                Location = new System.Drawing.Point(5, 72),
                Size = new System.Drawing.Size(CardSize.Width - 10, 18),
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Cursor = System.Windows.Forms.Cursors.Hand
            };

            var lblSupermarket = new System.Windows.Forms.Label
            {
                Text = account.supermarket_name ?? "",
                Font = new System.Drawing.Font("Microsoft YaHei", 8F),
                ForeColor = System.Drawing.Color.FromArgb(80, 85, 100),
                Location = new System.Drawing.Point(5, 90),
                Size = new System.Drawing.Size(CardSize.Width - 10, 15),
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Cursor = System.Windows.Forms.Cursors.Hand
            };

            // Only the first role is shown. A null or empty roles array gives an empty label.
            string roleText = (account.roles != null && account.roles.Length > 0) ? account.roles[0] : "";
            var lblRole = new System.Windows.Forms.Label
            {
                Text = roleText,
                Font = new System.Drawing.Font("Microsoft YaHei", 8F),
                ForeColor = System.Drawing.Color.FromArgb(140, 145, 160),
                Location = new System.Drawing.Point(5, 105),
                Size = new System.Drawing.Size(CardSize.Width - 10, 14),
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Cursor = System.Windows.Forms.Cursors.Hand
            };

            // WinForms delivers a click to the child control under the pointer, not to its parent.
            // The same handler is therefore attached to the card and to each child.
            System.EventHandler pickHandler = (s, e) => this.PickAccount(account);
            card.Click += pickHandler;
            pic.Click += pickHandler;
            lblName.Click += pickHandler;
            lblSupermarket.Click += pickHandler;
            lblRole.Click += pickHandler;

            // The card raises MouseLeave when the pointer moves onto one of its children. The
            // out-handler checks the real cursor position against the card's client area, so the
            // highlight stays while the pointer is anywhere over the card.
            System.EventHandler hoverInHandler = (s, e) => card.BackColor = CardHoverBg;
            System.EventHandler hoverOutHandler = (s, e) =>
            {
                var pos = card.PointToClient(System.Windows.Forms.Cursor.Position);
                if (!card.ClientRectangle.Contains(pos))
                {
                    card.BackColor = CardBg;
                }
            };

            card.MouseEnter += hoverInHandler;
            card.MouseLeave += hoverOutHandler;
            pic.MouseEnter += hoverInHandler;
            pic.MouseLeave += hoverOutHandler;
            lblName.MouseEnter += hoverInHandler;
            lblName.MouseLeave += hoverOutHandler;
            lblSupermarket.MouseEnter += hoverInHandler;
            lblSupermarket.MouseLeave += hoverOutHandler;
            lblRole.MouseEnter += hoverInHandler;
            lblRole.MouseLeave += hoverOutHandler;

            card.Controls.Add(pic);
            card.Controls.Add(lblName);
            card.Controls.Add(lblSupermarket);
            card.Controls.Add(lblRole);

            return card;
        }

        /// <summary>
        /// Starts a WebClient download and returns at once. The completion handler decodes the
        /// bytes into an Image and hands the assignment to the UI thread with BeginInvoke. A
        /// malformed URL, a network error or bytes that are not an image are all caught silently,
        /// and the logo stays blank.
        /// </summary>
        private static void LoadLogoAsync(System.Windows.Forms.PictureBox pic, string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            try
            {
                var wc = new WebClient();
                wc.DownloadDataCompleted += (s, e) =>
                {
                    try
                    {
                        // Leaves without an image when the download errored, was cancelled or
                        // returned no data. The finally block still disposes the client.
                        if (e.Error != null || e.Cancelled || e.Result == null) return;
                        var img = System.Drawing.Image.FromStream(new MemoryStream(e.Result));
                        // BeginInvoke needs a created handle, so the image is applied only while
                        // the picture box is still live. Otherwise the image is dropped.
                        if (pic.IsHandleCreated && !pic.IsDisposed)
                        {
                            pic.BeginInvoke(new System.Action(() => pic.Image = img));
                        }
                    }
                    catch { }
                    finally { try { wc.Dispose(); } catch { } }
                };
                // new Uri throws on a malformed string. The outer catch swallows that.
                wc.DownloadDataAsync(new Uri(url));
            }
            catch { }
        }

        /// <summary>
        /// Setting DialogResult on a modal form already ends ShowDialog. A null account gives a
        /// null token, which the caller in LoginForm rejects through its empty-token check.
        /// </summary>
        private void PickAccount(LoginAccount account)
        {
            SelectedToken = account?.token;
            DialogResult = System.Windows.Forms.DialogResult.OK;
            Close();
        }
    }
}

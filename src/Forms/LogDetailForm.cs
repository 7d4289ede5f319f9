/*
 * Builds a read-only detail window for one sync log entry. It has a header strip with the start
 * time, item count and success/fail totals, a grid with one row per goods item, and a centered
 * close button. Per-item outcomes are not kept on the goods; they are parsed from the entry's
 * Detail text into a map keyed by four-digit PLU and looked up row by row. When the entry has no
 * goods list, a red message is added instead of rows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ScaleTool.Scale;
using ScaleTool.Logs;

namespace ScaleTool.Forms
{
    public class LogDetailForm : Form
    {
        public LogDetailForm(LogEntry entry)
        {
            Text = "同步详情 — " + entry.ScaleName;
            Size = new Size(720, 520);
            MinimumSize = new Size(500, 360);
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Microsoft YaHei", 9f);
            var accent = Color.FromArgb(42, 47, 69);
            // Result "success" gives green, "fail" gives red, and any other value, null included,
            // gives orange.
            var highlight = entry.Result == "success" ? Color.FromArgb(0, 150, 60)
                : (entry.Result == "fail" ? Color.Red : Color.Orange);

            var pnlInfo = new Panel
            {
                Dock = DockStyle.Top,
                Height = 52,
                BackColor = Color.FromArgb(248, 249, 252)
            };
            // Draws a one-pixel divider along the bottom edge, at Height - 1 so the line stays
            // inside the client area.
            pnlInfo.Paint += (s, e) =>
            {
                using (var pen = new Pen(Color.FromArgb(220, 223, 232)))
                {
                    e.Graphics.DrawLine(pen, 0, pnlInfo.Height - 1, pnlInfo.Width, pnlInfo.Height - 1);
                }
            };

            var lblTime = new Label
            {
                Text = entry.Start.ToString("yyyy-MM-dd HH:mm:ss"),
                Font = new Font("Microsoft YaHei", 9f),
                ForeColor = Color.FromArgb(100, 110, 130),
                Location = new Point(14, 8),
                AutoSize = true
            };
            // A null Goods list counts as zero items.
            var lblCount = new Label
            {
                Text = "共 " + (entry.Goods != null ? entry.Goods.Count : 0) + " 件",
                Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold),
                ForeColor = accent,
                Location = new Point(14, 28),
                AutoSize = true
            };
            var lblResult = new Label
            {
                Text = "成功 " + entry.SuccessCount + "  失败 " + entry.FailCount,
                Font = new Font("Microsoft YaHei", 9f),
                ForeColor = highlight,
                Location = new Point(100, 30),
                AutoSize = true
            };
            pnlInfo.Controls.Add(lblTime);
            pnlInfo.Controls.Add(lblCount);
            pnlInfo.Controls.Add(lblResult);

            // The map is parsed once up front, so each row needs one dictionary lookup instead of
            // rescanning Detail.
            var resultMap = ParseResultMap(entry.Detail);

            var grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            // Visual styles must be off for the header back and fore colors set below to take
            // effect.
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor = accent;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            grid.ColumnHeadersDefaultCellStyle.Font = new Font("Microsoft YaHei", 9f, FontStyle.Bold);
            grid.ColumnHeadersDefaultCellStyle.Padding = new System.Windows.Forms.Padding(8, 0, 0, 0);
            grid.ColumnHeadersHeight = 38;
            grid.RowTemplate.Height = 38;
            grid.DefaultCellStyle.Padding = new System.Windows.Forms.Padding(8, 0, 0, 0);
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(250, 251, 253);
            grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            grid.GridColor = Color.FromArgb(232, 234, 240);

            // Under Fill mode, FillWeight values are relative shares of the width. The weights
            // total 525, so the name column's 180 gets about a third.
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "colPlu", HeaderText = "PLU", FillWeight = 55 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "colName", HeaderText = "商品名", FillWeight = 180 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "colBarcode", HeaderText = "条码", FillWeight = 110 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "colSpec", HeaderText = "规格", FillWeight = 70 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "colPrice", HeaderText = "价格", FillWeight = 60 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "colResult", HeaderText = "结果", FillWeight = 50 });

            if (entry.Goods != null)
            {
                foreach (var g in entry.Goods)
                {
                    // D4 pads the PLU to four digits to match the map keys: Plu 7 becomes "0007"
                    // and is shown as PLU0007.
                    var plu = g.Plu.ToString("D4");
                    // A PLU with no segment in Detail shows "-". Its color then falls to gray,
                    // because only the exact states "成功" and "失败" get green or red.
                    var state = resultMap.ContainsKey(plu) ? resultMap[plu] : "-";
                    var color = state == "成功" ? Color.FromArgb(0, 150, 60)
                        : (state == "失败" ? Color.Red : Color.Gray);
                    // The values follow the column order added above, and the returned index is
                    // used to style the result cell of the new row.
                    var idx = grid.Rows.Add(new object[]
                    {
                        "PLU" + plu, g.GoodsName, g.GoodsBarCode, g.TypeSpecification, g.SalesPrice, state
                    });
                    grid.Rows[idx].Cells["colResult"].Style.ForeColor = color;
                    grid.Rows[idx].Cells["colResult"].Style.Font = new Font("Microsoft YaHei", 9f, FontStyle.Bold);
                }
            }
            else
            {
                // Shows Detail as the message when it has text, and otherwise the placeholder.
                var noData = new Label
                {
                    Text = string.IsNullOrEmpty(entry.Detail) ? "无商品数据" : entry.Detail,
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleCenter,
                    ForeColor = Color.Red,
                    Font = new Font("Microsoft YaHei", 10f)
                };
                var pnl = new Panel { Dock = DockStyle.Fill };
                pnl.Controls.Add(noData);
                Controls.Add(pnl);
            }

            var pnlBottom = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 48,
                BackColor = Color.FromArgb(248, 249, 252)
            };
            // Divider along the top edge, matching the header strip's bottom line.
            pnlBottom.Paint += (s, e) =>
            {
                using (var pen = new Pen(Color.FromArgb(220, 223, 232)))
                {
                    e.Graphics.DrawLine(pen, 0, 0, pnlBottom.Width, 0);
                }
            };

            var btnClose = new Button
            {
                Text = "关  闭",
                Size = new Size(90, 30),
                Font = new Font("Microsoft YaHei", 9f),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(70, 75, 90),
                Cursor = Cursors.Hand
            };
            btnClose.FlatAppearance.BorderColor = Color.FromArgb(200, 203, 212);
            btnClose.Click += (s, e) => Close();

            pnlBottom.Controls.Add(btnClose);
            // Re-centers the button each time the docked panel is resized, which includes every
            // resize of the form.
            pnlBottom.Resize += (s, e) =>
            {
                btnClose.Location = new Point((pnlBottom.Width - btnClose.Width) / 2,
                    (pnlBottom.Height - btnClose.Height) / 2);
            };
            // Starting position before any Resize fires: (720 - 90) / 2 = 315 across and (48 - 30)
            // / 2 = 9 down, centered for the starting width.
            btnClose.Location = new Point((720 - btnClose.Width) / 2, 9);

            // The Fill grid is added first so it is frontmost in z-order and docks last, taking
            // only the space that the Top and Bottom panels leave.
            Controls.Add(grid);
            Controls.Add(pnlInfo);
            Controls.Add(pnlBottom);
        }

        /// <summary>
        /// Splits on semicolons and keeps segments that start with PLU and are at least eight
        /// characters long. Each is mapped from its next four characters to the text after its last
        /// colon. Example: "PLU0012 Apple:成功; PLU0013 Pear:失败" gives 0012 mapped to 成功 and 0013
        /// mapped to 失败. Segments without a colon are skipped, and for a repeated PLU the first
        /// state is kept.
        /// </summary>
        private static Dictionary<string, string> ParseResultMap(string detail)
        {
            var map = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(detail))
            {
                return map;
            }
            var parts = detail.Split(new[] { ';' });
            for (var i = 0; i < parts.Length; i++)
            {
                var p = parts[i].Trim();
                // The eight-character minimum means Substring(3, 4), which needs seven, cannot run
                // past the end.
                if (p.StartsWith("PLU") && p.Length >= 8)
                {
                    var plu = p.Substring(3, 4);
                    // LastIndexOf lets a goods name that contains colons still yield the final
                    // state.
                    var colon = p.LastIndexOf(':');
                    if (colon >= 0)
                    {
                        var state = p.Substring(colon + 1).Trim();
                        if (!map.ContainsKey(plu))
                        {
                            map[plu] = state;
                        }
                    }
                }
            }
            return map;
        }
    }
}

/*
 * A settings and status page for computer printing: it shows server and C-Lodop state, edits the
 * station name and default printer, and lists recent jobs. The layout is built once in
 * BuildLayout. After that, the service's Changed and JobDone events, which may fire off the UI
 * thread, are marshalled through OnUiThread into RenderStatus and AddLog. User edits write to the
 * static PrintToolService.StationName or DefaultPrinter and then await RefreshAsync. RenderStatus
 * rebuilds every label and the printer list from the service's current state each time it runs.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ScaleTool.Scale;

namespace ScaleTool.Print
{
    /// <summary>电脑打印页:登记名、打印机选择、最近打印记录,不用开浏览器</summary>
    public class PrintPanel : UserControl
    {
        /// <summary>
        /// Always item 0 of the printer list. Choosing it stores a null DefaultPrinter.
        /// </summary>
        private const string FollowSystem = "(跟随 Windows 默认打印机)";
        private readonly PrintToolService _service;
        /// <summary>
        /// True while RenderStatus refills the combo box. Setting SelectedIndex raises
        /// SelectedIndexChanged synchronously, and without this flag the refill would write the
        /// setting back and trigger yet another refresh.
        /// </summary>
        private bool _filling;

        private readonly Label _lblServer = ValueLabel();
        private readonly Label _lblLodop = ValueLabel();
        private readonly LinkLabel _lnkDownload = new LinkLabel
        {
            Text = "下载安装打印控件",
            AutoSize = true,
            Font = new Font("Microsoft YaHei", 10F),
            Visible = false
        };
        private readonly TextBox _txtName = new TextBox { Width = 220, Font = new Font("Microsoft YaHei", 10F) };
        private readonly ComboBox _cboPrinter = new ComboBox { Width = 320, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Microsoft YaHei", 10F) };
        private readonly ListView _list = new ListView
        {
            View = View.Details,
            FullRowSelect = true,
            GridLines = false,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
            Font = new Font("Microsoft YaHei", 10F)
        };

        public PrintPanel(PrintToolService service)
        {
            _service = service;
            BackColor = Color.White;
            Padding = new Padding(24, 16, 24, 16);
            BuildLayout();

            // Handlers may run on the socket or print thread, so every UI update goes through
            // OnUiThread.
            _service.Changed += () => OnUiThread(RenderStatus);
            _service.JobDone += log => OnUiThread(() => AddLog(log));
            // Renders the current state once, without waiting for the first Changed event.
            RenderStatus();
        }

        private void BuildLayout()
        {
            var title = new Label
            {
                Text = "电脑打印",
                AutoSize = true,
                Font = new Font("Microsoft YaHei", 14F, FontStyle.Bold),
                ForeColor = Ink
            };
            var note = new Label
            {
                Text = "手机上打开单据 →「打印单据」→「电脑打印」,选这台电脑,单据就会从这台电脑连着的打印机打出来。\n工具箱要一直开着(已设开机自启),不用打开浏览器。",
                AutoSize = true,
                MaximumSize = new Size(760, 0),
                Font = new Font("Microsoft YaHei", 10F),
                ForeColor = Muted,
                Margin = new Padding(0, 6, 0, 12)
            };

            // AddRow adds a label and then a value, so this two-column grid fills row by row, with
            // labels in the fixed 110-pixel column.
            var grid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Margin = new Padding(0, 0, 0, 12) };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110F));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            AddRow(grid, "服务器", _lblServer);

            var line = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            line.Controls.Add(_lblLodop);
            line.Controls.Add(_lnkDownload);
            AddRow(grid, "打印控件", line);

            var nameLine = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            var save = Button("保存");
            // The name is stored exactly as typed, even if empty, and then the service refreshes.
            save.Click += async (s, e) =>
            {
                PrintToolService.StationName = _txtName.Text;
                await _service.RefreshAsync();
            };
            nameLine.Controls.Add(_txtName);
            nameLine.Controls.Add(save);
            AddRow(grid, "电脑名称", nameLine);
            AddRow(grid, "默认打印机", _cboPrinter);

            var btnRefresh = Button("重新检测");
            btnRefresh.Click += async (s, e) =>
            {
                // Disabled for the duration of the refresh so repeated clicks cannot start
                // overlapping refreshes. The finally block re-enables the button even if
                // RefreshAsync throws.
                btnRefresh.Enabled = false;
                try
                {
                    await _service.RefreshAsync();
                }
                finally
                {
                    btnRefresh.Enabled = true;
                }
            };
            AddRow(grid, string.Empty, btnRefresh);

            // The link is visible only while C-Lodop is reported as not installed. A failure to
            // launch the browser is ignored.
            _lnkDownload.LinkClicked += (s, e) =>
            {
                try
                {
                    System.Diagnostics.Process.Start("https://www.lodop.net/download.html");
                }
                catch
                {
                }
            };

            _cboPrinter.SelectedIndexChanged += async (s, e) =>
            {
                if (_filling)
                {
                    return;
                }
                // Example: index 0 stores null (follow the Windows default), while index 2 stores
                // the second installed printer's name.
                PrintToolService.DefaultPrinter = _cboPrinter.SelectedIndex <= 0 ? null : (string)_cboPrinter.SelectedItem;
                await _service.RefreshAsync();
            };

            var logTitle = new Label
            {
                Text = "最近打印",
                AutoSize = true,
                Font = new Font("Microsoft YaHei", 11F, FontStyle.Bold),
                ForeColor = Ink,
                Margin = new Padding(0, 4, 0, 6)
            };
            _list.Columns.Add("时间", 90);
            _list.Columns.Add("单号", 200);
            _list.Columns.Add("模板", 140);
            _list.Columns.Add("打印机", 180);
            _list.Columns.Add("结果", 240);
            _list.Size = new Size(860, 260);

            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true
            };
            flow.Controls.AddRange(new Control[] { title, note, grid, logTitle, _list });
            Controls.Add(flow);
        }

        private void RenderStatus()
        {
            switch (_service.State)
            {
                case WsState.Connected:
                    // While connected, the label shows whether registration has finished. Any
                    // state other than Connected or Reconnecting shows as not connected.
                    _lblServer.Text = _service.Registered ? "已连接,手机可以选这台电脑打印" : "已连接,正在登记…";
                    _lblServer.ForeColor = Ok;
                    break;
                case WsState.Reconnecting:
                    _lblServer.Text = "连接断开,正在重连…";
                    _lblServer.ForeColor = Warn;
                    break;
                default:
                    _lblServer.Text = "未连接";
                    _lblServer.ForeColor = Bad;
                    break;
            }

            var info = _service.Lodop;
            // Red means not installed, orange means installed but printing with the trial
            // watermark, and green means installed without it.
            _lblLodop.Text = info.Installed
                ? "已安装 " + info.Version + ",检测到 " + info.Printers.Length + " 台打印机"
                  + (_service.Watermark ? "。现在连不上都域网站,打出来会带试用水印" : string.Empty)
                : "未安装或没在运行(" + info.Error + ")";
            _lblLodop.ForeColor = !info.Installed ? Bad : _service.Watermark ? Warn : Ok;
            _lnkDownload.Visible = !info.Installed;

            // Left alone while the user is typing so a background refresh does not overwrite the
            // edit.
            if (!_txtName.Focused)
            {
                _txtName.Text = PrintToolService.StationName;
            }

            _filling = true;
            _cboPrinter.Items.Clear();
            // The first item adds the Windows default printer's name after a colon when C-Lodop
            // reported one.
            _cboPrinter.Items.Add(FollowSystem + (string.IsNullOrEmpty(info.DefaultPrinter) ? string.Empty : ":" + info.DefaultPrinter));
            foreach (var p in info.Printers)
            {
                _cboPrinter.Items.Add(p);
            }
            // Example: with Printers [A, B] and DefaultPrinter "B", idx is 1 and SelectedIndex
            // becomes 2. A null DefaultPrinter, or one no longer installed, selects item 0.
            var idx = Array.IndexOf(info.Printers, PrintToolService.DefaultPrinter);
            _cboPrinter.SelectedIndex = idx < 0 ? 0 : idx + 1;
            _filling = false;
        }

        private void AddLog(PrintJobLog log)
        {
            var item = new ListViewItem(new[]
            {
                log.Time.ToString("HH:mm:ss"),
                log.Number,
                log.PrintName,
                log.Printer,
                log.Ok ? "已打印" : "失败:" + log.Reason
            });
            item.ForeColor = log.Ok ? Ink : Bad;
            // Newest rows go on top, and the list is trimmed from the bottom so at most 100 rows
            // remain.
            _list.Items.Insert(0, item);
            while (_list.Items.Count > 100)
            {
                _list.Items.RemoveAt(_list.Items.Count - 1);
            }
        }

        private void OnUiThread(Action action)
        {
            // Events arriving after disposal are dropped. BeginInvoke can throw if the window
            // handle is missing, and that case is ignored.
            if (IsDisposed)
            {
                return;
            }
            if (InvokeRequired)
            {
                try
                {
                    BeginInvoke(action);
                }
                catch
                {
                }
            }
            else
            {
                action();
            }
        }

        /// <summary>
        /// Overwrites the value control's margin so every row has the same spacing.
        /// </summary>
        private static void AddRow(TableLayoutPanel grid, string label, Control value)
        {
            grid.Controls.Add(new Label
            {
                Text = label,
                AutoSize = true,
                Font = new Font("Microsoft YaHei", 10F),
                ForeColor = Muted,
                Margin = new Padding(0, 8, 0, 8)
            });
            value.Margin = new Padding(0, 4, 0, 4);
            grid.Controls.Add(value);
        }

        private static Label ValueLabel()
        {
            return new Label { AutoSize = true, Font = new Font("Microsoft YaHei", 10F), Margin = new Padding(0, 4, 8, 0) };
        }

        private static Button Button(string text)
        {
            return new Button
            {
                Text = text,
                AutoSize = true,
                Font = new Font("Microsoft YaHei", 9.5F),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Ink,
                Cursor = Cursors.Hand,
                Margin = new Padding(8, 0, 0, 0),
                FlatAppearance = { BorderColor = Color.FromArgb(200, 203, 212) }
            };
        }

        /// <summary>
        /// Text colors: Ink for normal text, Muted for labels, and Ok, Warn and Bad for status.
        /// </summary>
        private static readonly Color Ink = Color.FromArgb(31, 35, 41);
        private static readonly Color Muted = Color.FromArgb(78, 89, 105);
        private static readonly Color Ok = Color.FromArgb(46, 125, 50);
        private static readonly Color Bad = Color.FromArgb(245, 63, 63);
        private static readonly Color Warn = Color.FromArgb(178, 94, 0);
    }
}

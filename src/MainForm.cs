/*
 * The main window of a tray-resident tool: a left navigation strip switches among three stacked
 * content panels, which show scales, logs and printing. On load it starts ScaleDispatcher and
 * fills the scale grid from ScaleApi. It then starts a background thread that snapshots each row's
 * id and IP on the UI thread, pings them and posts the status back every 30 seconds. Next it
 * connects a WebSocket client whose events are marshalled to the UI thread, and finally starts the
 * print service. The volatile _formClosing flag is shared across threads: it stops the ping loop
 * and event callbacks, and decides whether a close really closes or only hides to the tray.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ScaleTool.Api;
using ScaleTool.Forms;
using ScaleTool.Logs;
using ScaleTool.Scale;

namespace ScaleTool
{
    public class MainForm : Form
    {
        private readonly string _username;
        /// <summary>
        /// Created in OnLoad, so it is null before then; OnFormClosing checks for that before
        /// stopping it.
        /// </summary>
        private ScaleWebSocketClient _wsClient;
        /// <summary>
        /// StartPingThread refuses to start a second thread while this one is still alive.
        /// </summary>
        private Thread _pingThread;
        /// <summary>
        /// Read by the ping thread and by WebSocket callbacks, hence volatile; once true, the next
        /// close request is not turned into a hide.
        /// </summary>
        private volatile bool _formClosing;

        // 美化相关
        private Panel _navIndicator;
        /// <summary>
        /// The print button and panel are created in BuildPrintFeature, not in InitializeComponent,
        /// so they are null until the constructor reaches that call; ShowPanel guards against that.
        /// </summary>
        private System.Windows.Forms.Button btnNavPrint;
        private Print.PrintPanel pnlPrint;
        private Print.PrintToolService _printService;
        private readonly Color _navBg = Color.FromArgb(42, 47, 69);
        /// <summary>
        /// Hover handlers compare a button's BackColor with this value to tell whether it is the
        /// selected one.
        /// </summary>
        private readonly Color _navActive = Color.FromArgb(60, 67, 95);

        /// <summary>
        /// Order matters here. InitializeComponent creates the controls, and BuildPrintFeature must
        /// run before OptimizeUI, whose hover loop uses btnNavPrint. It must also run before the
        /// SizeChanged handler is attached, since SizeContentPanels sizes pnlPrint.
        /// </summary>
        public MainForm(string username)
        {
            InitializeComponent();
            _username = username;
            lblNavUser.Text = username;

            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            this.Text = string.Format("都域工具箱 v{0}.{1}.{2}", version.Major, version.Minor, version.Build);

            // Load logo icon
            var ico = LoadAppIcon();
            // If the embedded icon is missing or unreadable, LoadAppIcon returns null and the
            // default form and tray icons stay.
            if (ico != null)
            {
                this.Icon = ico;
                trayIcon.Icon = ico;
            }

            BuildPrintFeature();

            // Optimize UI elements
            OptimizeUI();

            // Handle content panel resize
            pnlContent.SizeChanged += (s, e) => SizeContentPanels();

            // Set default view
            ShowPanel(pnlScaleList, btnNavScales);
        }

        // ---- Print Feature Initialization ----

        private void BuildPrintFeature()
        {
            // Add Print Button to Navigation Panel (below Logs button)
            btnNavPrint = new Button
            {
                Name = "btnNavPrint",
                Text = "   电脑打印",
                Font = new Font("Microsoft YaHei", 10F),
                ForeColor = Color.White,
                BackColor = _navBg,
                FlatStyle = FlatStyle.Flat,
                TextAlign = ContentAlignment.MiddleLeft,
                Location = new Point(0, btnNavLogs.Location.Y + 45),
                Size = new Size(160, 45)
            };
            btnNavPrint.FlatAppearance.BorderSize = 0;
            btnNavPrint.Click += (s, e) => ShowPanel(pnlPrint, btnNavPrint);
            // With the designer layout the Y position is 141 + 45 = 186, so the button sits
            // directly below the logs button at the same 45 px height.
            pnlNav.Controls.Add(btnNavPrint);

            // Add Print Panel to Content Area
            _printService = new Print.PrintToolService(this);
            // Only its location is set here; its size comes from SizeContentPanels, like the other
            // content panels.
            pnlPrint = new Print.PrintPanel(_printService)
            {
                Name = "pnlPrint",
                Location = new Point(0, 0),
                Visible = false
            };
            // The panel is stacked in pnlContent at (0,0) with the two designer panels, and
            // ShowPanel decides which one is visible.
            pnlContent.Controls.Add(pnlPrint);
        }

        // ---- UI optimization ----

        private void OptimizeUI()
        {
            // Both grids share these two Font instances.
            var cellFont = new Font("Microsoft YaHei", 10F);
            var headerFont = new Font("Microsoft YaHei", 10F, FontStyle.Bold);

            foreach (var dgv in new[] { dgvScales, dgvLogs })
            {
                if (dgv == null) continue;
                dgv.RowTemplate.Height = 42;
                dgv.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(250, 251, 253);
                dgv.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
                dgv.GridColor = Color.FromArgb(232, 234, 240);
                dgv.DefaultCellStyle.Padding = new Padding(8, 0, 0, 0);
                dgv.DefaultCellStyle.Font = cellFont;
                dgv.DefaultCellStyle.SelectionBackColor = Color.FromArgb(224, 238, 255);
                dgv.DefaultCellStyle.SelectionForeColor = Color.FromArgb(42, 47, 69);
                dgv.EnableHeadersVisualStyles = false;
                dgv.ColumnHeadersDefaultCellStyle.BackColor = _navBg;
                dgv.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
                dgv.ColumnHeadersDefaultCellStyle.Font = headerFont;
                dgv.ColumnHeadersDefaultCellStyle.Padding = new Padding(8, 0, 0, 0);
                // This replaces the AutoSize header mode set by the designer, so the 42 px height
                // below is kept.
                dgv.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
                dgv.ColumnHeadersHeight = 42;
            }

            if (pnlNav != null) pnlNav.BackColor = _navBg;

            // Each toolbar redraws a one-pixel bottom rule on every paint, since nothing else
            // gives it a border.
            pnlScaleListBar.Paint += (s, e) => DrawToolbarBorder((Panel)s, e);
            pnlScaleLogBar.Paint += (s, e) => DrawToolbarBorder((Panel)s, e);

            StyleSecondaryButton(btnScaleRefresh);
            StyleSecondaryButton(btnLogRefresh);

            Color navHover = Color.FromArgb(55, 61, 85);
            // MouseLeave resets the colour only if it is still the hover colour. A button clicked
            // while hovered has just been set to _navActive, so it keeps its highlight when the
            // pointer leaves.
            foreach (var btn in new[] { btnNavScales, btnNavLogs, btnNavPrint })
            {
                btn.MouseEnter += (s, e) => { if (btn.BackColor != _navActive) btn.BackColor = navHover; };
                btn.MouseLeave += (s, e) => { if (btn.BackColor == navHover) btn.BackColor = _navBg; };
            }

            dgvLogs.CellClick += dgvLogs_CellClick;
            dgvLogs.Cursor = Cursors.Hand;

            // A 4 px accent bar, as tall as a nav button, starting at the scales button (Y 96);
            // ShowPanel moves it to whichever button is active.
            _navIndicator = new Panel
            {
                Size = new Size(4, 45),
                BackColor = Color.FromArgb(24, 144, 255),
                Location = new Point(0, btnNavScales.Location.Y)
            };
            pnlNav.Controls.Add(_navIndicator);
            // Brought to the front so it draws over the button it overlaps at x = 0.
            _navIndicator.BringToFront();
        }

        // ---- Helpers ----

        private static void DrawToolbarBorder(Panel p, PaintEventArgs e)
        {
            // The rule is drawn at Height - 1 because that is the last visible pixel row.
            using (Pen pen = new Pen(Color.FromArgb(220, 223, 232)))
                e.Graphics.DrawLine(pen, 0, p.Height - 1, p.Width, p.Height - 1);
        }

        private static void StyleSecondaryButton(Button btn)
        {
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderColor = Color.FromArgb(200, 203, 212);
            btn.FlatAppearance.BorderSize = 1;
            btn.BackColor = Color.White;
            btn.ForeColor = Color.FromArgb(70, 75, 90);
            btn.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// The scale list is awaited before the ping thread starts, so the first ping pass finds
        /// rows to read. Panels are sized here because the form's layout is final by now.
        /// </summary>
        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            SizeContentPanels();

            ScaleDispatcher.Instance.Start();
            await LoadScalesAsync();
            StartPingThread();

            _wsClient = new ScaleWebSocketClient();
            // The state may be reported off the UI thread, so the label update is posted with
            // BeginInvoke. It is skipped once disposed or closing, and a failure, such as the
            // handle being gone between the check and the call, is swallowed.
            _wsClient.StateChanged += state =>
            {
                if (IsDisposed || _formClosing) return;
                try
                {
                    BeginInvoke(new Action(() => UpdateWsStatus(state)));
                }
                catch { }
            };
            _wsClient.ScaleListUpdated += () =>
            {
                if (IsDisposed || _formClosing) return;
                try
                {
                    // A reload pushed by the server goes through the same LoadScalesAsync as the
                    // refresh button.
                    BeginInvoke(new Action(async () => await LoadScalesAsync()));
                }
                catch { }
            };
            // Connect is called only after both handlers are attached, so no early event is
            // missed.
            _wsClient.Connect();

            await _printService.StartAsync();
        }

        /// <summary>
        /// A user's close just hides the window to the tray and cancels. The form really closes
        /// when _formClosing is already set (by ExitApp or logout) or the close reason is not the
        /// user, for example a system shutdown.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!_formClosing && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                return;
            }

            _formClosing = true;
            // Hiding the tray icon first keeps it from lingering in the notification area after
            // exit.
            trayIcon.Visible = false;
            try { if (_wsClient != null) _wsClient.Stop(); } catch { }
            try { if (_printService != null) _printService.Stop(); } catch { }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Restores the window from the tray or from a minimized state and brings it forward.
        /// </summary>
        private void ShowMainWindow()
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        private void ExitApp()
        {
            // The flag is set before Close so that OnFormClosing lets the close proceed instead of
            // hiding.
            _formClosing = true;
            Close();
        }

        /// <summary>
        /// The content panels are not docked, so this fills each one to pnlContent's client area,
        /// both on load and on every resize.
        /// </summary>
        private void SizeContentPanels()
        {
            var size = pnlContent.ClientSize;
            pnlScaleList.Size = size;
            pnlScaleLog.Size = size;
            pnlPrint.Size = size;
        }

        /// <summary>
        /// Hides all three panels, resets every nav button to the idle colour, then shows the
        /// target and highlights its button.
        /// </summary>
        private void ShowPanel(Control target, Button activeBtn)
        {
            pnlScaleList.Visible = false;
            pnlScaleLog.Visible = false;
            if (pnlPrint != null) pnlPrint.Visible = false;

            target.Visible = true;
            btnNavScales.BackColor = _navBg;
            btnNavLogs.BackColor = _navBg;
            if (btnNavPrint != null) btnNavPrint.BackColor = _navBg;
            activeBtn.BackColor = _navActive;

            if (_navIndicator != null)
                _navIndicator.Location = new Point(0, activeBtn.Location.Y);
        }

        private void btnNavScales_Click(object sender, EventArgs e)
        {
            ShowPanel(pnlScaleList, btnNavScales);
        }

        private async void btnNavLogs_Click(object sender, EventArgs e)
        {
            // The log grid is reloaded every time the logs view is opened.
            ShowPanel(pnlScaleLog, btnNavLogs);
            await LoadLogsAsync();
        }

        // ---- WebSocket status ----

        private void UpdateWsStatus(WsState state)
        {
            string text;
            Color color;
            switch (state)
            {
                case WsState.Connected: text = "● 已连接"; color = Color.Green; break;
                case WsState.Reconnecting: text = "● 重连中..."; color = Color.Orange; break;
                default: text = "● 未连接"; color = Color.Gray; break;
            }
            lblWsStatus.Text = text;
            lblWsStatus.ForeColor = color;
            lblWsStatusLog.Text = text;
            lblWsStatusLog.ForeColor = color;
        }

        // ---- Load data ----

        private async Task LoadScalesAsync()
        {
            List<Models.ScaleInfo> list;
            try
            {
                // The API call runs on a pool thread. On failure a warning is shown and the grid
                // and filter are left as they were.
                list = await Task.Run(() => ScaleApi.GetScales());
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载秤列表失败: " + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            dgvScales.Rows.Clear();
            // A null list leaves the grid empty and the filter combo untouched.
            if (list == null) return;

            foreach (var s in list)
            {
                // The last column holds placeholder text until the ping thread writes the real
                // status for that id.
                dgvScales.Rows.Add(new object[] { s.Id, s.Brand, s.Model, s.Name, s.Ip, s.Port, "检测中..." });
            }

            cmbScaleFilter.Items.Clear();
            cmbScaleFilter.Items.Add("全部");
            foreach (var s in list)
            {
                // Items are formatted as "Id - Name", for example "3 - Front"; LoadLogsAsync
                // parses the id back from the text before " - ".
                cmbScaleFilter.Items.Add(s.Id + " - " + s.Name);
            }
            // Rebuilding the filter resets it to the "all" entry at index 0, so any earlier
            // selection is lost.
            cmbScaleFilter.SelectedIndex = 0;
        }

        // ---- Ping ----

        private void StartPingThread()
        {
            if (_pingThread != null && _pingThread.IsAlive) return;
            // A background thread, so it does not keep the process alive once the form exits.
            _pingThread = new Thread(PingLoop) { IsBackground = true, Name = "ScalePing" };
            _pingThread.Start();
        }

        /// <summary>
        /// The grid may only be read on the UI thread, so each cycle first snapshots the (id, IP)
        /// pairs with a blocking Invoke. It then pings them one by one, with up to 2 s each, and
        /// posts every result with BeginInvoke. If Invoke throws, which happens when the form is
        /// gone, the loop ends.
        /// </summary>
        private void PingLoop()
        {
            while (!_formClosing)
            {
                var targets = new List<KeyValuePair<int, string>>();
                try
                {
                    Invoke(new Action(() =>
                    {
                        foreach (DataGridViewRow row in dgvScales.Rows)
                        {
                            // Rows without an id are skipped; a missing IP becomes "", which
                            // PingHost reports as offline.
                            if (row == null || row.Cells["colId"].Value == null) continue;
                            int id = Convert.ToInt32(row.Cells["colId"].Value);
                            string ip = row.Cells["colIp"].Value != null ? row.Cells["colIp"].Value.ToString() : "";
                            targets.Add(new KeyValuePair<int, string>(id, ip));
                        }
                    }));
                }
                catch { break; }

                foreach (var t in targets)
                {
                    if (_formClosing) return;
                    string status = PingHost(t.Value) ? "在线" : "离线";
                    int id = t.Key;
                    try
                    {
                        // The result is matched by id, not row index, because the grid may have
                        // been reloaded since the snapshot; if the id is gone, nothing is written.
                        BeginInvoke(new Action(() =>
                        {
                            foreach (DataGridViewRow row in dgvScales.Rows)
                            {
                                if (row.Cells["colId"].Value != null && Convert.ToInt32(row.Cells["colId"].Value) == id)
                                {
                                    row.Cells["colStatus"].Value = status;
                                    row.Cells["colStatus"].Style.ForeColor = status == "在线" ? Color.Green : Color.Red;
                                    row.Cells["colStatus"].Style.Font = new Font("Microsoft YaHei", 10F, FontStyle.Bold);
                                    break;
                                }
                            }
                        }));
                    }
                    catch { return; }
                }

                // Thirty one-second sleeps rather than one long sleep, so shutdown is noticed
                // within about a second. With five unreachable scales, one cycle is roughly 10 s
                // of pings plus 30 s of waiting.
                for (int i = 0; i < 30 && !_formClosing; i++) Thread.Sleep(1000);
            }
        }

        // ---- Assets ----

        private static Icon LoadAppIcon()
        {
            try
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                var stream = asm.GetManifestResourceStream("ScaleTool.Resources.logo.ico");
                if (stream != null) return new Icon(stream);
            }
            catch { }
            return null;
        }

        private static Image LoadNavLogo()
        {
            try
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                var stream = asm.GetManifestResourceStream("ScaleTool.Resources.logo.jpg");
                if (stream != null) return Image.FromStream(stream);
            }
            catch { }
            return null;
        }

        private static bool PingHost(string ip)
        {
            // An empty address counts as offline without sending anything. Any exception from
            // Ping, for example an unresolvable host, also yields false.
            if (string.IsNullOrEmpty(ip)) return false;
            try
            {
                using (var p = new Ping())
                {
                    var reply = p.Send(ip, 2000);
                    return reply != null && reply.Status == IPStatus.Success;
                }
            }
            catch { return false; }
        }

        // ---- Sync ----

        private async void btnSync_Click(object sender, EventArgs e)
        {
            // Only the first selected row is used. Nothing happens if it has no id.
            if (dgvScales.SelectedRows.Count == 0)
            {
                MessageBox.Show("请先选中一台秤", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var row = dgvScales.SelectedRows[0];
            if (row.Cells["colId"].Value == null) return;
            int scaleId = Convert.ToInt32(row.Cells["colId"].Value);

            // The button stays disabled while the request runs, so it cannot be sent twice, and
            // finally re-enables it even after a failure.
            btnSync.Enabled = false;
            try
            {
                string task = await Task.Run(() => ScaleApi.Sync(scaleId));
                MessageBox.Show("同步已下发: " + task, "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("同步失败: " + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally { btnSync.Enabled = true; }
        }

        private async void btnScaleRefresh_Click(object sender, EventArgs e)
        {
            await LoadScalesAsync();
        }

        private async void btnLogRefresh_Click(object sender, EventArgs e)
        {
            await LoadLogsAsync();
        }

        private void btnLogout_Click(object sender, EventArgs e)
        {
            // Setting the flag first makes OnFormClosing really close instead of hiding.
            // PendingForm is assigned before Close, so it is already set when the form closes.
            _formClosing = true;
            ScaleTool.Core.AppContext.ClearAuth();
            Program.PendingForm = new LoginForm();
            Close();
        }

        private void dgvLogs_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            // Each row carries its entry in Tag, so a row still opens its own entry after the grid
            // is sorted by a column header; clicks on the header (index -1) are ignored.
            if (e.RowIndex < 0) return;
            using (var dlg = new LogDetailForm((LogEntry)dgvLogs.Rows[e.RowIndex].Tag))
                dlg.ShowDialog(this);
        }

        private async Task LoadLogsAsync()
        {
            int? scaleId = null;
            // Index 0 means all scales, so scaleId stays null. Otherwise the id is the text before
            // " - ", so "12 - Counter" gives 12. If parsing fails, scaleId stays null and every
            // entry is loaded.
            if (cmbScaleFilter.SelectedIndex > 0 && cmbScaleFilter.SelectedItem != null)
            {
                string selText = cmbScaleFilter.SelectedItem.ToString();
                int sepIdx = selText.IndexOf(" - ");
                int num;
                if (int.TryParse(sepIdx > 0 ? selText.Substring(0, sepIdx) : selText, out num))
                    scaleId = num;
            }

            List<LogEntry> entries;
            try
            {
                entries = await Task.Run(() => LogManager.GetEntries(scaleId));
            }
            catch (Exception ex)
            {
                MessageBox.Show("读取日志失败: " + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            dgvLogs.Rows.Clear();
            // Walks the entries backwards so the newest appear first, assuming GetEntries returns
            // them oldest first. Entries with Action "ws" are left out of the grid.
            for (int i = entries.Count - 1; i >= 0; i--)
            {
                var log = entries[i];
                if (log.Action == "ws") continue;

                string result;
                Color rc;
                // Any Result other than "success" or "fail", including null, is shown as a partial
                // failure in orange.
                switch (log.Result)
                {
                    case "success": result = "成功"; rc = Color.Green; break;
                    case "fail": result = "失败"; rc = Color.Red; break;
                    default: result = "部分失败"; rc = Color.Orange; break;
                }

                // Entries with goods show a count (three goods give "[3件] …") and open the detail
                // dialog when clicked; others show Detail, or nothing if it is null.
                string detail = (log.Goods != null && log.Goods.Count > 0)
                    ? "[" + log.Goods.Count + "件] 点击查看详情"
                    : log.Detail ?? "";

                int row = dgvLogs.Rows.Add(new object[]
                {
                    log.Start.ToString("yyyy-MM-dd HH:mm:ss"),
                    log.ScaleName, result, detail
                });
                dgvLogs.Rows[row].Tag = log;
                dgvLogs.Rows[row].Cells["colLogResult"].Style.ForeColor = rc;
                dgvLogs.Rows[row].Cells["colLogResult"].Style.Font = new Font("Microsoft YaHei", 10F, FontStyle.Bold);
            }
        }

        // ========== Designer ==========

        private Panel pnlNav;
        private PictureBox picNavLogo;
        private Label lblNavTitle;
        private Button btnNavScales;
        private Button btnNavLogs;
        private Label lblNavUser;
        private Panel pnlContent;
        private Panel pnlScaleList;
        private Panel pnlScaleListBar;
        private Panel pnlListBarRight;
        private Label lblScaleListTitle;
        private Button btnSync;
        private Button btnScaleRefresh;
        private DataGridView dgvScales;
        private Panel pnlScaleLog;
        private Panel pnlScaleLogBar;
        private Panel pnlLogBarRight;
        private Label lblScaleLogTitle;
        private Label lblLogFilter;
        private ComboBox cmbScaleFilter;
        private Button btnLogRefresh;
        private DataGridView dgvLogs;
        private Label lblWsStatus;
        private Button btnLogout;
        private Label lblWsStatusLog;
        private Button btnLogoutLog;
        private System.ComponentModel.IContainer components;
        private NotifyIcon trayIcon;
        private ContextMenuStrip trayMenu;

        /// <summary>
        /// The tray icon and its menu were created with the components container, so they are
        /// disposed with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// ShowInTaskbar is false and the tray icon is visible from the start, so once hidden the
        /// window is reachable only through the tray menu or by double-clicking the icon. The
        /// content panels get no size here; SizeContentPanels sets it later.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            trayIcon = new NotifyIcon(components);
            trayMenu = new ContextMenuStrip(components);
            pnlNav = new Panel();
            picNavLogo = new PictureBox();
            lblNavTitle = new Label();
            btnNavScales = new Button();
            btnNavLogs = new Button();
            lblNavUser = new Label();
            pnlContent = new Panel();
            pnlScaleList = new Panel();
            pnlScaleListBar = new Panel();
            pnlListBarRight = new Panel();
            lblScaleListTitle = new Label();
            btnSync = new Button();
            btnScaleRefresh = new Button();
            dgvScales = new DataGridView();
            pnlScaleLog = new Panel();
            pnlScaleLogBar = new Panel();
            pnlLogBarRight = new Panel();
            lblScaleLogTitle = new Label();
            lblLogFilter = new Label();
            cmbScaleFilter = new ComboBox();
            btnLogRefresh = new Button();
            dgvLogs = new DataGridView();
            lblWsStatus = new Label();
            btnLogout = new Button();
            lblWsStatusLog = new Label();
            btnLogoutLog = new Button();
            var miOpen = new System.Windows.Forms.ToolStripMenuItem("打开主界面");
            miOpen.Click += (s, e) => ShowMainWindow();
            var miExit = new System.Windows.Forms.ToolStripMenuItem("退出");
            miExit.Click += (s, e) => ExitApp();
            trayMenu.Items.Add(miOpen);
            trayMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            trayMenu.Items.Add(miExit);
            trayIcon.Text = "都域工具箱";
            trayIcon.ContextMenuStrip = trayMenu;
            trayIcon.Visible = true;
            trayIcon.DoubleClick += (s, e) => ShowMainWindow();
            pnlNav.SuspendLayout();
            pnlContent.SuspendLayout();
            pnlScaleList.SuspendLayout();
            pnlScaleListBar.SuspendLayout();
            pnlListBarRight.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)this.dgvScales).BeginInit();
            pnlScaleLog.SuspendLayout();
            pnlScaleLogBar.SuspendLayout();
            pnlLogBarRight.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)this.dgvLogs).BeginInit();
            this.SuspendLayout();
            // 
            // pnlNav
            // 
            this.pnlNav.BackColor = _navBg;
            this.pnlNav.Controls.Add(this.picNavLogo);
            this.pnlNav.Controls.Add(this.lblNavTitle);
            this.pnlNav.Controls.Add(this.btnNavScales);
            this.pnlNav.Controls.Add(this.btnNavLogs);
            this.pnlNav.Controls.Add(this.lblNavUser);
            this.pnlNav.Dock = DockStyle.Left;
            this.pnlNav.Size = new Size(160, 650);
            // 
            // picNavLogo
            // 
            this.picNavLogo.Location = new Point(55, 12);
            this.picNavLogo.Size = new Size(50, 50);
            this.picNavLogo.SizeMode = PictureBoxSizeMode.Zoom;
            this.picNavLogo.Image = LoadNavLogo();
            // 
            // lblNavTitle
            // 
            lblNavTitle.Text = "都域工具箱";
            lblNavTitle.Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold);
            lblNavTitle.ForeColor = System.Drawing.Color.White;
            lblNavTitle.TextAlign = ContentAlignment.MiddleCenter;
            lblNavTitle.Location = new Point(0, 62);
            lblNavTitle.Size = new Size(160, 24);
            // 
            // btnNavScales
            // 
            btnNavScales.Text = "   秤列表";
            btnNavScales.Font = new Font("Microsoft YaHei", 10f);
            btnNavScales.ForeColor = System.Drawing.Color.White;
            btnNavScales.BackColor = _navBg;
            btnNavScales.FlatStyle = FlatStyle.Flat;
            btnNavScales.FlatAppearance.BorderSize = 0;
            btnNavScales.TextAlign = ContentAlignment.MiddleLeft;
            btnNavScales.Location = new Point(0, 96);
            btnNavScales.Size = new Size(160, 45);
            btnNavScales.Click += btnNavScales_Click;
            // 
            // btnNavLogs
            // 
            btnNavLogs.Text = "   秤日志";
            btnNavLogs.Font = new Font("Microsoft YaHei", 10f);
            btnNavLogs.ForeColor = System.Drawing.Color.White;
            btnNavLogs.BackColor = _navBg;
            btnNavLogs.FlatStyle = FlatStyle.Flat;
            btnNavLogs.FlatAppearance.BorderSize = 0;
            btnNavLogs.TextAlign = ContentAlignment.MiddleLeft;
            btnNavLogs.Location = new Point(0, 141);
            btnNavLogs.Size = new Size(160, 45);
            btnNavLogs.Click += btnNavLogs_Click;
            // 
            // lblNavUser
            // 
            lblNavUser.ForeColor = System.Drawing.Color.FromArgb(160, 165, 190);
            lblNavUser.Font = new Font("Microsoft YaHei", 9f);
            lblNavUser.TextAlign = ContentAlignment.MiddleCenter;
            lblNavUser.Location = new Point(0, 590);
            lblNavUser.Size = new Size(160, 40);
            lblNavUser.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            // 
            // pnlContent
            // 
            this.pnlContent.Controls.Add(this.pnlScaleList);
            this.pnlContent.Controls.Add(this.pnlScaleLog);
            this.pnlContent.Dock = DockStyle.Fill;
            // 
            // pnlScaleList
            // 
            pnlScaleList.Controls.Add(this.dgvScales);
            pnlScaleList.Controls.Add(this.pnlScaleListBar);
            pnlScaleList.Location = new Point(0, 0);
            // 
            // pnlScaleListBar
            // 
            this.pnlScaleListBar.BackColor = System.Drawing.Color.FromArgb(248, 249, 252);
            this.pnlScaleListBar.Controls.Add(this.lblScaleListTitle);
            this.pnlScaleListBar.Controls.Add(this.btnSync);
            this.pnlScaleListBar.Controls.Add(this.btnScaleRefresh);
            this.pnlScaleListBar.Controls.Add(this.pnlListBarRight);
            this.pnlScaleListBar.Dock = DockStyle.Top;
            this.pnlScaleListBar.Height = 55;
            // 
            // pnlListBarRight
            // 
            this.pnlListBarRight.BackColor = System.Drawing.Color.FromArgb(248, 249, 252);
            this.pnlListBarRight.Controls.Add(this.lblWsStatus);
            this.pnlListBarRight.Controls.Add(this.btnLogout);
            this.pnlListBarRight.Dock = DockStyle.Right;
            this.pnlListBarRight.Width = 225;
            // 
            // lblScaleListTitle
            // 
            lblScaleListTitle.Text = "秤列表";
            lblScaleListTitle.Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold);
            lblScaleListTitle.Location = new Point(15, 12);
            lblScaleListTitle.Size = new Size(100, 30);
            lblScaleListTitle.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // btnSync
            // 
            btnSync.Name = "btnSync";
            btnSync.Text = "同步商品到秤";
            btnSync.Font = new Font("Microsoft YaHei", 9f, FontStyle.Bold);
            btnSync.BackColor = System.Drawing.Color.FromArgb(24, 144, 255);
            btnSync.ForeColor = System.Drawing.Color.White;
            btnSync.FlatStyle = FlatStyle.Flat;
            btnSync.FlatAppearance.BorderSize = 0;
            btnSync.Location = new Point(125, 13);
            btnSync.Size = new Size(120, 30);
            btnSync.Cursor = Cursors.Hand;
            btnSync.Click += btnSync_Click;
            // 
            // btnScaleRefresh
            // 
            btnScaleRefresh.Name = "btnScaleRefresh";
            btnNavScales.Name = "btnNavScales";
            btnNavLogs.Name = "btnNavLogs";
            btnScaleRefresh.Text = "刷新";
            btnScaleRefresh.Font = new Font("Microsoft YaHei", 9f);
            btnScaleRefresh.FlatStyle = FlatStyle.Flat;
            btnScaleRefresh.Location = new Point(255, 13);
            btnScaleRefresh.Size = new Size(65, 30);
            btnScaleRefresh.Click += btnScaleRefresh_Click;
            // 
            // lblWsStatus
            // 
            lblWsStatus.Name = "lblWsStatus";
            lblWsStatus.Text = "● 未连接";
            lblWsStatus.ForeColor = System.Drawing.Color.Gray;
            lblWsStatus.Font = new Font("Microsoft YaHei", 8.5f);
            lblWsStatus.TextAlign = ContentAlignment.MiddleLeft;
            lblWsStatus.Location = new Point(10, 16);
            lblWsStatus.Size = new Size(105, 24);
            // 
            // btnLogout
            // 
            btnLogout.Name = "btnLogout";
            btnLogout.Text = "退出登录";
            btnLogout.Font = new Font("Microsoft YaHei", 9f);
            btnLogout.ForeColor = System.Drawing.Color.FromArgb(200, 60, 60);
            btnLogout.BackColor = System.Drawing.Color.White;
            btnLogout.FlatStyle = FlatStyle.Flat;
            btnLogout.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(220, 180, 180);
            btnLogout.FlatAppearance.BorderSize = 1;
            btnLogout.Location = new Point(120, 13);
            btnLogout.Size = new Size(92, 30);
            btnLogout.Cursor = Cursors.Hand;
            btnLogout.Click += btnLogout_Click;
            // 
            // dgvScales
            // 
            dgvScales.Name = "dgvScales";
            dgvScales.Dock = DockStyle.Fill;
            dgvScales.AllowUserToAddRows = false;
            dgvScales.AllowUserToDeleteRows = false;
            dgvScales.ReadOnly = true;
            dgvScales.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgvScales.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dgvScales.RowHeadersVisible = false;
            dgvScales.BackgroundColor = System.Drawing.Color.White;
            dgvScales.BorderStyle = BorderStyle.None;
            dgvScales.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dgvScales.Columns.Add(new DataGridViewTextBoxColumn { Name = "colId", HeaderText = "ID", FillWeight = 50 });
            dgvScales.Columns.Add(new DataGridViewTextBoxColumn { Name = "colBrand", HeaderText = "品牌", FillWeight = 80 });
            dgvScales.Columns.Add(new DataGridViewTextBoxColumn { Name = "colModel", HeaderText = "型号", FillWeight = 100 });
            dgvScales.Columns.Add(new DataGridViewTextBoxColumn { Name = "colName", HeaderText = "名称", FillWeight = 150 });
            dgvScales.Columns.Add(new DataGridViewTextBoxColumn { Name = "colIp", HeaderText = "IP 地址", FillWeight = 120 });
            dgvScales.Columns.Add(new DataGridViewTextBoxColumn { Name = "colPort", HeaderText = "端口", FillWeight = 60 });
            dgvScales.Columns.Add(new DataGridViewTextBoxColumn { Name = "colStatus", HeaderText = "设备状态", FillWeight = 80 });
            // 
            // pnlScaleLog
            // 
            pnlScaleLog.Controls.Add(this.dgvLogs);
            pnlScaleLog.Controls.Add(this.pnlScaleLogBar);
            pnlScaleLog.Location = new Point(0, 0);
            pnlScaleLog.Visible = false;
            // 
            // pnlScaleLogBar
            // 
            this.pnlScaleLogBar.BackColor = System.Drawing.Color.FromArgb(248, 249, 252);
            this.pnlScaleLogBar.Controls.Add(this.lblScaleLogTitle);
            this.pnlScaleLogBar.Controls.Add(this.lblLogFilter);
            this.pnlScaleLogBar.Controls.Add(this.cmbScaleFilter);
            this.pnlScaleLogBar.Controls.Add(this.btnLogRefresh);
            this.pnlScaleLogBar.Controls.Add(this.pnlLogBarRight);
            this.pnlScaleLogBar.Dock = DockStyle.Top;
            this.pnlScaleLogBar.Height = 55;
            // 
            // pnlLogBarRight
            // 
            this.pnlLogBarRight.BackColor = System.Drawing.Color.FromArgb(248, 249, 252);
            this.pnlLogBarRight.Controls.Add(this.lblWsStatusLog);
            this.pnlLogBarRight.Controls.Add(this.btnLogoutLog);
            this.pnlLogBarRight.Dock = DockStyle.Right;
            this.pnlLogBarRight.Width = 225;
            // 
            // lblScaleLogTitle
            // 
            lblScaleLogTitle.Text = "秤日志";
            lblScaleLogTitle.Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold);
            lblScaleLogTitle.Location = new Point(15, 12);
            lblScaleLogTitle.Size = new Size(100, 30);
            lblScaleLogTitle.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // lblLogFilter
            // 
            lblLogFilter.Text = "秤:";
            lblLogFilter.TextAlign = ContentAlignment.MiddleRight;
            lblLogFilter.Location = new Point(125, 16);
            lblLogFilter.Size = new Size(30, 24);
            // 
            // cmbScaleFilter
            // 
            cmbScaleFilter.Name = "cmbScaleFilter";
            cmbScaleFilter.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbScaleFilter.Location = new Point(160, 16);
            cmbScaleFilter.Size = new Size(150, 24);
            cmbScaleFilter.Items.Add("全部");
            cmbScaleFilter.SelectedIndex = 0;
            // 
            // btnLogRefresh
            // 
            btnLogRefresh.Name = "btnLogRefresh";
            dgvLogs.Name = "dgvLogs";
            btnLogRefresh.Text = "刷新";
            btnLogRefresh.Font = new Font("Microsoft YaHei", 9f);
            btnLogRefresh.FlatStyle = FlatStyle.Flat;
            btnLogRefresh.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(200, 200, 200);
            btnLogRefresh.FlatAppearance.BorderSize = 1;
            btnLogRefresh.BackColor = System.Drawing.Color.White;
            btnLogRefresh.Location = new Point(320, 13);
            btnLogRefresh.Size = new Size(65, 30);
            btnLogRefresh.Click += btnLogRefresh_Click;
            // 
            // lblWsStatusLog
            // 
            lblWsStatusLog.Name = "lblWsStatusLog";
            lblWsStatusLog.Text = "● 未连接";
            lblWsStatusLog.ForeColor = System.Drawing.Color.Gray;
            lblWsStatusLog.Font = new Font("Microsoft YaHei", 8.5f);
            lblWsStatusLog.TextAlign = ContentAlignment.MiddleLeft;
            lblWsStatusLog.Location = new Point(10, 16);
            lblWsStatusLog.Size = new Size(105, 24);
            // 
            // btnLogoutLog
            // 
            btnLogoutLog.Name = "btnLogoutLog";
            btnLogoutLog.Text = "退出登录";
            btnLogoutLog.Font = new Font("Microsoft YaHei", 9f);
            btnLogoutLog.ForeColor = System.Drawing.Color.FromArgb(200, 60, 60);
            btnLogoutLog.BackColor = System.Drawing.Color.White;
            btnLogoutLog.FlatStyle = FlatStyle.Flat;
            btnLogoutLog.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(220, 180, 180);
            btnLogoutLog.FlatAppearance.BorderSize = 1;
            btnLogoutLog.Location = new Point(120, 13);
            btnLogoutLog.Size = new Size(92, 30);
            btnLogoutLog.Cursor = Cursors.Hand;
            btnLogoutLog.Click += btnLogout_Click;
            // 
            // dgvLogs
            // 
            dgvLogs.Dock = DockStyle.Fill;
            dgvLogs.AllowUserToAddRows = false;
            dgvLogs.AllowUserToDeleteRows = false;
            dgvLogs.ReadOnly = true;
            dgvLogs.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgvLogs.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dgvLogs.RowHeadersVisible = false;
            dgvLogs.BackgroundColor = System.Drawing.Color.White;
            dgvLogs.BorderStyle = BorderStyle.None;
            dgvLogs.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dgvLogs.Columns.Add(new DataGridViewTextBoxColumn { Name = "colLogTime", HeaderText = "时间", FillWeight = 140 });
            dgvLogs.Columns.Add(new DataGridViewTextBoxColumn { Name = "colLogScale", HeaderText = "秤", FillWeight = 80 });
            dgvLogs.Columns.Add(new DataGridViewTextBoxColumn { Name = "colLogResult", HeaderText = "结果", FillWeight = 70 });
            dgvLogs.Columns.Add(new DataGridViewTextBoxColumn { Name = "colLogDetail", HeaderText = "详情", FillWeight = 300 });
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(1000, 650);
            this.Controls.Add(this.pnlContent);
            this.Controls.Add(this.pnlNav);
            this.MinimumSize = new Size(800, 500);
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            this.Text = "都域工具箱";
            pnlNav.ResumeLayout(false);
            pnlContent.ResumeLayout(false);
            pnlScaleList.ResumeLayout(false);
            pnlScaleListBar.ResumeLayout(false);
            pnlListBarRight.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)this.dgvScales).EndInit();
            pnlScaleLog.ResumeLayout(false);
            pnlScaleLogBar.ResumeLayout(false);
            pnlLogBarRight.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)this.dgvLogs).EndInit();
            this.ResumeLayout(false);
        }
    }
}

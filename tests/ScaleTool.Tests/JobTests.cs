/*
 * End-to-end tests that drive the real ScaleTool forms and services against the fakes. Each test
 * builds a FakeApi (usually through LoginApi), resets the app's static login state with Reset,
 * then opens a login or main window on the shared Ui thread and steps through one job. All waiting
 * goes through Ui.Until, which pumps messages. Afterwards the fake's recorded requests and socket
 * messages are checked for method, path, token and body. Static state such as AppContext, Storage,
 * today's log file and Program.PendingForm carries over from test to test, so each test clears the
 * parts it depends on before it starts.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using ScaleTool.Core;
using ScaleTool.Forms;
using ScaleTool.Logs;
using ScaleTool.Models;
using ScaleTool.Scale;
using Xunit;
using AppContext = ScaleTool.Core.AppContext;

namespace ScaleTool.Tests
{
    /// <summary>../shared/JOBS.md 的每项功能一个测试，按程序自己的连法走一遍。</summary>
    public class JobTests
    {
        /// <summary>
        /// Two rows for the scale list: the first points at the local host, the second at a name
        /// under .invalid, a top-level domain that never resolves; the list test expects 在线 and 离线
        /// for them.
        /// </summary>
        internal static readonly object[] TwoScales =
        {
            new { id = 1, name = "生鲜秤", brand = "大华", model = "TM-A", ip = "127.0.0.1", port = 4001 },
            new { id = 2, name = "熟食秤", brand = "大华", model = "TM-B", ip = "scale-2.invalid", port = 4001 }
        };

        /// <summary>登录后要用到的接口：登录返回 accounts，其余按路径作答。</summary>
        internal static FakeApi LoginApi(params object[] accounts)
        {
            // Any other path, the login log included, gets Ok(null); when no accounts are passed,
            // sign-in answers with an empty array.
            return new FakeApi(r =>
            {
                switch (r.Path)
                {
                    case "/v2/user/signin": return FakeApi.Ok(accounts);
                    case "/v2/supermarket/user_info": return FakeApi.Ok(new { id = 1, name = "张三", header = "" });
                    case "/v2/supermarket/config": return FakeApi.Ok(new { supermarket_id = 1, supermarket_name = "星禾超市" });
                    case "/v2/scale/list": return FakeApi.Ok(TwoScales);
                    case "/v2/scale/2/sync": return FakeApi.Ok("已下发 3 件");
                    default: return FakeApi.Ok(null);
                }
            });
        }

        /// <summary>
        /// Points the app at this fake and clears login state. PendingForm is nulled so that a
        /// later wait for it only sees a form opened in this test.
        /// </summary>
        internal static void Reset(FakeApi api)
        {
            AppContext.BaseUrl = api.BaseUrl;
            AppContext.ClearAuth();
            Priv.PendingForm = null;
        }

        /// <summary>未登录状态下打开登录窗，交给 body。</summary>
        internal static void WithLoginForm(FakeApi api, Action<LoginForm> body)
        {
            Ui.Run(() =>
            {
                Reset(api);
                var login = new LoginForm();
                login.Show();
                body(login);
            });
        }

        /// <summary>已登录状态下打开主窗口，body 跑完后从托盘菜单的「退出」关掉它。</summary>
        internal static void WithMainForm(FakeApi api, Action<MainForm> body)
        {
            Ui.Run(() =>
            {
                Reset(api);
                // The token is both stored and set in AppContext, as after a login, so MainForm's
                // calls carry "tok".
                Storage.SaveToken(AppContext.Token = "tok");
                var form = new MainForm("张三");
                form.Show();
                try { body(form); }
                finally
                {
                    // Skipped when the body has already disposed the form, as the logout and exit
                    // tests do.
                    if (!form.IsDisposed) Priv.Call(form, "ExitApp");
                }
            });
        }

        internal static void ClearTodayLog()
        {
            // Deletes today's scale_yyyy-MM-dd.log in the logs folder beside the assembly holding
            // LogManager, so log checks see only entries this test writes; File.Delete does
            // nothing when the file is absent.
            File.Delete(Path.Combine(Path.GetDirectoryName(typeof(LogManager).Assembly.Location), "logs",
                "scale_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log"));
        }

        /// <summary>用户名写在导航栏底部，而且真落在导航栏里看得见。</summary>
        internal static void AssertShowsUser(Form main, string name)
        {
            var label = (Label)Priv.Get(main, "lblNavUser");
            Assert.Equal(name, label.Text);
            // A Bottom between Height and the parent's client height means Top ≥ 0 and the label
            // ends inside the parent: a 20 px label in a 600 px bar needs Bottom in 20..600.
            Assert.InRange(label.Bottom, label.Height, label.Parent.ClientSize.Height);
        }

        internal static string Status(MainForm form, int row)
        {
            var rows = Ui.Find<DataGridView>(form, "dgvScales").Rows;
            // Gives null while the row is not there yet, so Until can poll without an index
            // exception.
            return rows.Count > row ? (string)rows[row].Cells["colStatus"].Value : null;
        }

        internal static void Login(Form form, string phone, string password)
        {
            Ui.Find<TextBox>(form, "txtPhone").Text = phone;
            Ui.Find<TextBox>(form, "txtPhonePassword").Text = password;
            Ui.Find<Button>(form, "btnLogin").PerformClick();
        }

        [Fact]
        public void Start_WithAcceptedToken_OpensMainWindowWithUserName()
        {
            using (var api = LoginApi())
            {
                Ui.Run(() =>
                {
                    Reset(api);
                    Storage.SaveToken("saved");
                    // BuildStartupForm is a static method on Program; with a saved token it is
                    // expected to return MainForm directly.
                    var form = (Form)Priv.Call(Priv.Program, "BuildStartupForm");
                    Assert.IsType<MainForm>(form);
                    AssertShowsUser(form, "张三");
                    // The saved token must be the one sent to user_info, and exactly one such call
                    // may happen.
                    Assert.Equal("saved", api.Find("GET /v2/supermarket/user_info").Single().Token);
                    form.Dispose();
                });
            }
        }

        [Fact]
        public void PhoneLogin_SavesTokenLoadsUserAndOpensMainWindow()
        {
            using (var api = LoginApi(new { name = "张三", supermarket_name = "星禾超市", token = "tok-1", roles = new[] { "店长" } }))
            {
                WithLoginForm(api, login =>
                {
                    Login(login, "13800000001", "secret");
                    // Login counts as finished once a form appears in Program.PendingForm, so the
                    // test waits on that field rather than on a visible window.
                    Ui.Until(() => Priv.PendingForm != null);

                    var body = JObject.Parse(api.Find("POST /v2/user/signin").Single().Body);
                    // way 2 marks the phone login in the request body; the account login test
                    // expects 1.
                    Assert.Equal(2, (int)body["way"]);
                    Assert.Equal("13800000001", (string)body["phone"]);
                    Assert.Equal("secret", (string)body["password"]);
                    Assert.Equal("tok-1", Storage.GetToken());
                    // After sign-in, each follow-up call must happen exactly once and carry the
                    // new token.
                    foreach (var path in new[] { "GET /v2/supermarket/config", "GET /v2/supermarket/user_info", "GET /v2/user/record_login_log" })
                    {
                        Assert.Equal("tok-1", api.Find(path).Single().Token);
                    }
                    AssertShowsUser(Priv.PendingForm, "张三");
                    Assert.True(login.IsDisposed);
                    Priv.PendingForm.Dispose();
                });
            }
        }

        [Fact]
        public void AccountLogin_SendsNamePasswordAndShop()
        {
            using (var api = LoginApi(new { name = "李四", supermarket_name = "星禾超市", token = "tok-2", roles = new[] { "收银员" } }))
            {
                WithLoginForm(api, login =>
                {
                    Ui.Click(login.Controls.OfType<Button>().Single(b => b.Text == "账号登录"));
                    // The user name is entered with a space on each side and is expected to arrive
                    // trimmed in the request.
                    Ui.Find<TextBox>(login, "txtUsername").Text = " 李四 ";
                    Ui.Find<TextBox>(login, "txtNamePassword").Text = "secret";
                    Ui.Find<TextBox>(login, "txtSupermarketName").Text = "星禾超市";
                    Ui.Find<Button>(login, "btnLogin").PerformClick();
                    Ui.Until(() => Priv.PendingForm != null);

                    var body = JObject.Parse(api.Find("POST /v2/user/signin").Single().Body);
                    Assert.Equal(1, (int)body["way"]);
                    Assert.Equal("李四", (string)body["name"]);
                    Assert.Equal("secret", (string)body["password"]);
                    Assert.Equal("星禾超市", (string)body["supermarket_name"]);
                    Assert.Equal("tok-2", Storage.GetToken());
                    Priv.PendingForm.Dispose();
                });
            }
        }

        [Fact]
        public void SeveralAccounts_CardPerAccountAndClickedCardLogsIn()
        {
            using (var api = LoginApi(
                new { name = "张三", supermarket_name = "星禾超市", token = "tok-a", roles = new[] { "店长", "收银员" }, supermarket_logo = "{base}/logo.png" },
                new { name = "张三", supermarket_name = "星禾生鲜", token = "tok-b", roles = new[] { "店员" }, supermarket_logo = "" }))
            {
                WithLoginForm(api, login =>
                {
                    // 第一次关掉选择框：登录窗还能用；第二次点第二张卡片。
                    Ui.OnDialog(f => f is AccountSelectForm, dlg => { dlg.Close(); return true; });
                    Login(login, "13800000001", "secret");
                    // All three conditions must hold: exactly one sign-in request, the login
                    // button enabled again, and no selection dialog left open.
                    Ui.Until(() => api.Find("POST /v2/user/signin").Length == 1 && Ui.Find<Button>(login, "btnLogin").Enabled
                        && !Application.OpenForms.OfType<AccountSelectForm>().Any());
                    Assert.False(Ui.Find<Label>(login, "lblError").Visible);
                    // Closing the dialog without a choice must not hand any form over.
                    Assert.Null(Priv.PendingForm);

                    string[] texts = null;
                    PictureBox[] logos = null;
                    // This handler is registered only after the first one has disposed its timer,
                    // so each dialog is handled once.
                    Ui.OnDialog(f => f is AccountSelectForm, dlg =>
                    {
                        var cards = Ui.Find<FlowLayoutPanel>(dlg, "pnlList").Controls.Cast<Control>().ToArray();
                        logos = cards.Select(c => c.Controls.OfType<PictureBox>().Single()).ToArray();
                        // Returning false keeps the timer polling until the first card's logo has
                        // been fetched from {base}/logo.png, which FakeApi serves as a PNG.
                        if (logos[0].Image == null) return false;
                        texts = cards.Select(c => string.Join("|", c.Controls.OfType<Label>().Select(l => l.Text))).ToArray();
                        // Clicks a label on the second card; a click on a card's label is expected
                        // to choose that account.
                        Ui.Click(cards[1].Controls.OfType<Label>().First());
                        return true;
                    });
                    // A second login click signs in again and brings up the selection dialog a
                    // second time.
                    Ui.Find<Button>(login, "btnLogin").PerformClick();
                    Ui.Until(() => Priv.PendingForm != null);

                    // Each card shows name, shop and one role: the first account's roles 店长 and
                    // 收银员 are expected to appear as just 店长.
                    Assert.Equal(new[] { "张三|星禾超市|店长", "张三|星禾生鲜|店员" }, texts);
                    // An empty logo leaves the picture box without an image, filled with the
                    // placeholder colour 240,242,247.
                    Assert.Null(logos[1].Image);
                    Assert.Equal(System.Drawing.Color.FromArgb(240, 242, 247), logos[1].BackColor);
                    Assert.Equal("tok-b", Storage.GetToken());
                    // Only the chosen account's token, tok-b, is used afterwards.
                    Assert.Equal("tok-b", api.Find("GET /v2/supermarket/user_info").Single().Token);
                    Priv.PendingForm.Dispose();
                });
            }
        }

        [Fact]
        public void ScaleList_ShowsShopScalesWithPingState()
        {
            using (var api = LoginApi())
            {
                WithMainForm(api, form =>
                {
                    // Ping states can take a while, hence 20 s; row 1 (scale-2.invalid) must come
                    // out 离线.
                    Ui.Until(() => Status(form, 0) == "在线" && Status(form, 1) == "离线", 20000);
                    var row = Ui.Find<DataGridView>(form, "dgvScales").Rows[1];
                    // The grid's first six columns are id, brand, model, name, ip and port, which
                    // is not the order of the JSON fields.
                    Assert.Equal(new object[] { 2, "大华", "TM-B", "熟食秤", "scale-2.invalid", 4001 },
                        row.Cells.Cast<DataGridViewCell>().Take(6).Select(c => c.Value).ToArray());
                    // First is used, so further fetches of the list do not break this check.
                    Assert.Equal("tok", api.Find("GET /v2/scale/list").First().Token);
                });
            }
        }

        [Fact]
        public void SyncButton_PostsSelectedScaleAndShowsServerAnswer()
        {
            using (var api = LoginApi())
            {
                WithMainForm(api, form =>
                {
                    var grid = Ui.Find<DataGridView>(form, "dgvScales");
                    Ui.Until(() => grid.Rows.Count == 2);
                    string shown = null;

                    // With nothing selected, Sync must only show a message and post nothing.
                    grid.ClearSelection();
                    // The handler is registered before the click because the message box blocks
                    // until it is closed.
                    Ui.OnMessageBox(text => shown = text);
                    Ui.Find<Button>(form, "btnSync").PerformClick();
                    Ui.Until(() => shown != null);
                    Assert.Equal("请先选中一台秤", shown);
                    Assert.Empty(api.Requests.Where(r => r.Path.EndsWith("/sync")));

                    // Row 1 is scale id 2, so the post must go to /v2/scale/2/sync. The fake's
                    // answer "已下发 3 件" is appended after "同步已下发: " in the message.
                    grid.Rows[1].Selected = true;
                    shown = null;
                    Ui.OnMessageBox(text => shown = text);
                    Ui.Find<Button>(form, "btnSync").PerformClick();
                    Ui.Until(() => shown != null);
                    Assert.Equal("同步已下发: 已下发 3 件", shown);
                    Assert.Equal("tok", api.Find("POST /v2/scale/2/sync").Single().Token);
                });
            }
        }

        [Fact]
        public void SyncMessage_WritesGoodsToDahuaScaleAndLogsSuccess()
        {
            ClearTodayLog();
            using (var scale = new FakeScale())
            using (var server = new FakeSocketServer(6003))
            {
                // No FakeApi and no Ui.Run here: only the socket channel and the scale are faked,
                // and everything runs on the test thread.
                AppContext.BaseUrl = "http://127.0.0.2:1";
                AppContext.Token = "tok";
                // Scale 71 is registered at the FakeScale address, so the sync message with id 71
                // is written to it.
                ScaleRegistry.Update(new[] { new ScaleInfo { Id = 71, Name = "测试秤", Ip = "127.0.0.2", Port = scale.Port } });
                ScaleDispatcher.Instance.Start();
                var client = new ScaleWebSocketClient();
                client.Connect();
                try
                {
                    Ui.Until(() => server.Peers == 1);
                    // The channel request carries the token and type=scale_tool in its query.
                    Assert.Equal("/?token=tok&type=scale_tool", server.LastPath);
                    server.Send("{\"id\":71,\"goods\":[" +
                        "{\"plu\":1,\"goods_name\":\"苹果\",\"goods_bar_code\":\"6901234567892\",\"sales_price\":\"12.80\",\"indefinitePrice\":0}," +
                        "{\"plu\":2,\"goods_name\":\"鸡蛋\",\"goods_bar_code\":\"12\",\"sales_price\":\"1.5\",\"indefinitePrice\":3}]}");

                    // Take blocks until each of three commands has arrived: the clear-PLU command,
                    // then one command per goods item in order.
                    var commands = Enumerable.Range(0, 3).Select(i => scale.Commands.Take()).ToArray();
                    Assert.Equal("!0IA", commands[0]);
                    // Layout: !0V, PLU 0001, A, a 7-digit barcode, then a 6-digit price in
                    // hundredths. For the apple, barcode 6901234567892 becomes 01 plus its last
                    // five digits (0167892), and 12.80 becomes 001280.
                    Assert.StartsWith("!0V0001A0167892001280", commands[1]);
                    // For the egg, barcode 12 pads to 00012, giving 0100012, and 1.5 gives 000150.
                    // The next character must be 1 for this item, which has indefinitePrice 3; the
                    // apple's check stops before that character.
                    Assert.StartsWith("!0V0002A0100012000150" + "1", commands[2]);
                    // Polled because the log entry may be written after the commands have arrived.
                    Ui.Until(() => LogManager.GetEntries(71).Any(e => e.Action == "sync"));
                    var entry = LogManager.GetEntries(71).Single(e => e.Action == "sync");
                    Assert.Equal("success", entry.Result);
                    // The fake scale answered both items (Answers defaults to true), so both count
                    // as successes.
                    Assert.Equal(2, entry.SuccessCount);
                    Assert.Equal(2, entry.Goods.Count);
                }
                finally { client.Stop(); }
            }
        }

        [Fact]
        public void ScaleListUpdated_ReloadsScaleList()
        {
            using (var api = LoginApi())
            using (var server = new FakeSocketServer(6003))
            {
                WithMainForm(api, form =>
                {
                    var grid = Ui.Find<DataGridView>(form, "dgvScales");
                    // Both the first list load and the socket connection must be in place before
                    // the handler is swapped.
                    Ui.Until(() => grid.Rows.Count == 2 && server.Peers == 1);
                    // From here on the list holds only scale 1, and every other path answers
                    // Ok(null).
                    api.Handle = r => r.Path == "/v2/scale/list" ? FakeApi.Ok(TwoScales.Take(1)) : FakeApi.Ok(null);
                    server.Send("{\"type\":\"scale_list_updated\"}");
                    Ui.Until(() => grid.Rows.Count == 1);
                    // Exactly two list requests: the start-up load and the one triggered by
                    // scale_list_updated.
                    Assert.Equal(2, api.Find("GET /v2/scale/list").Length);
                });
            }
        }

        [Fact]
        public void ConnectionState_ShowsConnectedThenReconnecting()
        {
            using (var api = LoginApi())
            {
                // Not in a using block, because the test disposes it midway to cut the connection.
                var server = new FakeSocketServer(6003);
                WithMainForm(api, form =>
                {
                    // The connection state is shown on two pages, and both labels must follow it.
                    var labels = new[] { Ui.Find<Label>(form, "lblWsStatus"), Ui.Find<Label>(form, "lblWsStatusLog") };
                    // Checked right after Show, before any pumping has let the socket connect.
                    Assert.All(labels, l => Assert.Equal("● 未连接", l.Text));
                    Ui.Until(() => labels.All(l => l.Text == "● 已连接"));
                    // Disposing closes the peer stream, so the client sees the channel drop and
                    // both labels must switch to reconnecting.
                    server.Dispose();
                    Ui.Until(() => labels.All(l => l.Text == "● 重连中..."));
                });
            }
        }

        [Fact]
        public void SyncLog_TodayNewestFirstFilteredByScaleWithDetail()
        {
            ClearTodayLog();
            var goods = new[] { new ScaleGoodsItem { Plu = 1, GoodsName = "苹果" }, new ScaleGoodsItem { Plu = 2, GoodsName = "香蕉" } };
            // Three entries in time order: an older success for scale 1, a WebSocket info entry
            // under ScaleId 0, and a newer partial failure for scale 2 with two goods.
            LogManager.AddEntry(new LogEntry { ScaleId = 1, ScaleName = "生鲜秤", Action = "sync", Result = "success", Detail = "旧" });
            LogManager.AddEntry(new LogEntry { ScaleId = 0, ScaleName = "_ws", Action = "ws", Result = "info", Detail = "WebSocket 已连接" });
            LogManager.AddEntry(new LogEntry
            {
                ScaleId = 2, ScaleName = "熟食秤", Action = "sync", Result = "partial_fail", Goods = goods.ToList(),
                SuccessCount = 1, FailCount = 1, Detail = "PLU0001 苹果: 成功; PLU0002 香蕉: 失败"
            });
            using (var api = LoginApi())
            {
                WithMainForm(api, form =>
                {
                    var grid = Ui.Find<DataGridView>(form, "dgvLogs");
                    Func<string[]> rows = () => grid.Rows.Cast<DataGridViewRow>()
                        .Select(r => r.Cells["colLogScale"].Value + "|" + r.Cells["colLogResult"].Value + "|" + r.Cells["colLogDetail"].Value).ToArray();
                    // Three filter items are expected once the scale list has loaded; the steps
                    // below use index 1 for 生鲜秤 and index 2 for 熟食秤.
                    Ui.Until(() => Ui.Find<ComboBox>(form, "cmbScaleFilter").Items.Count == 3);
                    Ui.Click(Ui.Find<Button>(form, "btnNavLogs"));
                    Ui.Until(() => grid.Rows.Count > 0);
                    // Only sync entries appear, newest first, and the ws entry is left out.
                    // partial_fail reads 部分失败, and an entry with goods shows [2件] 点击查看详情 instead
                    // of its Detail text.
                    Assert.Equal(new[] { "熟食秤|部分失败|[2件] 点击查看详情", "生鲜秤|成功|旧" }, rows());
                    Func<int, string[]> openDetail = row =>
                    {
                        string[] detail = null;
                        Ui.OnDialog(f => f is LogDetailForm, dlg =>
                        {
                            detail = dlg.Controls.OfType<DataGridView>().Single().Rows.Cast<DataGridViewRow>()
                                .Select(r => r.Cells["colPlu"].Value + " " + r.Cells["colName"].Value + " " + r.Cells["colResult"].Value).ToArray();
                            dlg.Close();
                            return true;
                        });
                        // OnCellClick is protected, so it is invoked by reflection with column 0
                        // and the displayed row index.
                        Priv.Call(grid, "OnCellClick", new DataGridViewCellEventArgs(0, row));
                        return detail;
                    };
                    var goodsDetail = new[] { "PLU0001 苹果 成功", "PLU0002 香蕉 失败" };
                    // 点表头排序后，点哪行就打开哪行的记录
                    grid.Sort(grid.Columns["colLogDetail"], System.ComponentModel.ListSortDirection.Descending);
                    // Sorting descending by detail puts 旧 ahead of [2件]…, which moves the partial
                    // entry to row 1; clicking row 1 must still open that entry's goods.
                    Assert.Equal(new[] { "生鲜秤|成功|旧", "熟食秤|部分失败|[2件] 点击查看详情" }, rows());
                    Assert.Equal(goodsDetail, openDetail(1));

                    Ui.Find<ComboBox>(form, "cmbScaleFilter").SelectedIndex = 1;
                    Ui.Find<Button>(form, "btnLogRefresh").PerformClick();
                    // Filter index 1 keeps only scale 1's entry.
                    Ui.Until(() => grid.Rows.Count == 1);
                    Assert.Equal(new[] { "生鲜秤|成功|旧" }, rows());

                    Ui.Find<ComboBox>(form, "cmbScaleFilter").SelectedIndex = 2;
                    Ui.Find<Button>(form, "btnLogRefresh").PerformClick();
                    // The row count is 1 both before and after this refresh, so the wait compares
                    // row content instead.
                    Ui.Until(() => rows().SequenceEqual(new[] { "熟食秤|部分失败|[2件] 点击查看详情" }));
                    Assert.Equal(goodsDetail, openDetail(0));
                });
            }
        }

        [Fact]
        public void Logout_ClearsTokenAndNewLoginWorksInSameProcess()
        {
            using (var api = LoginApi(new { name = "张三", supermarket_name = "星禾超市", token = "tok-new", roles = new[] { "店长" } }))
            using (var print = new FakeSocketServer(9000))
            {
                WithMainForm(api, form =>
                {
                    // Kept before logout so its print control check can still be watched after the
                    // form is gone.
                    var service = (Print.PrintToolService)Priv.Get(form, "_printService");
                    // Logout is clicked only once the socket client field has been set.
                    Ui.Until(() => Priv.Get(form, "_wsClient") != null);
                    Ui.Find<Button>(form, "btnLogout").PerformClick();
                    Ui.Until(() => form.IsDisposed);
                    Assert.Null(Storage.GetToken());
                    Assert.Null(AppContext.Token);
                    // Logout hands a LoginForm over through PendingForm instead of ending the app.
                    var login = Assert.IsType<LoginForm>(Priv.PendingForm);

                    // Cleared before logging in again, so the next handover can be detected as in
                    // the phone login test.
                    Priv.PendingForm = null;
                    login.Show();
                    Login(login, "13800000001", "secret");
                    Ui.Until(() => Priv.PendingForm != null);
                    Assert.IsType<MainForm>(Priv.PendingForm);
                    Assert.Equal("tok-new", Storage.GetToken());
                    Priv.PendingForm.Dispose();

                    // 退出登录时打印控件还在检测；检测完了，已关掉的窗口不能再连打印通道。
                    Ui.Until(() => service.Lodop.Error != "", 30000);
                    // Here a TimeoutException from Until is the passing outcome: no peer may
                    // appear on port 9000 within 3 s.
                    Assert.Throws<TimeoutException>(() => Ui.Until(() => print.Peers > 0, 3000));
                });
            }
        }

        [Fact]
        public void ClosingMainWindow_HidesToTrayUntilExit()
        {
            using (var api = LoginApi())
            {
                WithMainForm(api, form =>
                {
                    var tray = (NotifyIcon)Priv.Get(form, "trayIcon");
                    // Menu items keyed by their text.
                    var menu = tray.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().ToDictionary(i => i.Text);
                    Assert.NotNull(tray.Icon);

                    // Close only hides the form; it must stay undisposed so the tray menu can show
                    // it again.
                    form.Close();
                    Ui.Until(() => !form.Visible);
                    Assert.False(form.IsDisposed);
                    menu["打开主界面"].PerformClick();
                    Ui.Until(() => form.Visible);
                    menu["退出"].PerformClick();
                    Ui.Until(() => form.IsDisposed);
                    // Unlike logout, exit hands over no login window.
                    Assert.Null(Priv.PendingForm);
                });
            }
        }

        [Fact]
        public void ComputerPrinting_RegistersRunsJobReportsAndLists()
        {
            // Clears any saved station name so that registration falls back to the machine name.
            Storage.Set("print_station_name", null);
            using (var api = LoginApi())
            using (var server = new FakeSocketServer(9000))
            {
                WithMainForm(api, form =>
                {
                    // Takes the first message containing print_tool_register and skips heartbeats
                    // and other text.
                    var register = JObject.Parse(server.WaitFor(m => m.Contains("print_tool_register")));
                    Assert.Equal("/?token=tok&type=print_tool", server.LastPath);
                    Assert.Equal(Print.PrintToolService.StationId, (string)register["station_id"]);
                    Assert.Equal(Environment.MachineName, (string)register["station_name"]);
                    // The test machine is expected to have no print control and no printers.
                    Assert.False((bool)register["lodop_installed"]);
                    Assert.Empty(register["printers"]);

                    var panel = Ui.Find<Print.PrintPanel>(form, "pnlPrint");
                    var state = (Label)Priv.Get(panel, "_lblServer");
                    // The server's confirmation is what switches the status text.
                    server.Send("{\"type\":\"print_tool_registered\"}");
                    Ui.Until(() => state.Text == "已连接,手机可以选这台电脑打印");
                    Assert.StartsWith("未安装或没在运行", ((Label)Priv.Get(panel, "_lblLodop")).Text);

                    // A job with an empty printer name and no commands; without the print control
                    // it must fail and be reported.
                    server.Send("{\"type\":\"print_job\",\"job_id\":\"j1\",\"number\":\"XS001\",\"print_name\":\"销售单\",\"printer_name\":\"\",\"lodop_command\":[],\"template_vars\":{}}");
                    Ui.Until(() => api.Find("POST /api/print_tool/report").Any());
                    var report = JObject.Parse(api.Find("POST /api/print_tool/report").Single().Body);
                    Assert.Equal("j1", (string)report["job_id"]);
                    Assert.False((bool)report["success"]);
                    Assert.Equal("没检测到打印控件(C-Lodop)", (string)report["reason"]);
                    var list = (ListView)Priv.Get(panel, "_list");
                    Ui.Until(() => list.Items.Count == 1);
                    // Skip(1) drops the item's first column and empty sub-items are left out,
                    // leaving the number, the print name and the failure text.
                    Assert.Equal("XS001|销售单|失败:没检测到打印控件(C-Lodop)",
                        string.Join("|", list.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Skip(1).Where(s => s.Text != "").Select(s => s.Text)));

                    ((TextBox)Priv.Get(panel, "_txtName")).Text = "收银台";
                    // The Save button sits inside nested panels, so it is looked up among all
                    // descendants by its text.
                    Ui.Click(AllControls(panel).OfType<Button>().Single(b => b.Text == "保存"));
                    // Saving a new name makes the tool register again. The first registration was
                    // already taken off the queue, so this wait finds the new one.
                    var again = JObject.Parse(server.WaitFor(m => m.Contains("print_tool_register")));
                    Assert.Equal("收银台", (string)again["station_name"]);
                });
            }
        }

        internal static Control[] AllControls(Control root)
        {
            // Depth-first list of every descendant, each control placed before its children.
            return root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(AllControls(c))).ToArray();
        }
    }
}

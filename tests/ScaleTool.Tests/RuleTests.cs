/*
 * Tests the rules and error paths behind login checks, startup, the API client, local storage,
 * socket addresses, the Dahua scale protocol, the sync dispatcher and the log detail view. Each
 * test drives a piece through fakes: FakeApi answers HTTP calls and records requests, FakeScale
 * listens as a scale and queues the commands it receives, and FakeSocketServer plays the push
 * server. Several tests write the shared AppContext, the storage file or the registry, so each one
 * sets the values it relies on before use.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using ScaleTool.Core;
using ScaleTool.Forms;
using ScaleTool.Http;
using ScaleTool.Logs;
using ScaleTool.Models;
using ScaleTool.Scale;
using ScaleTool.Scales;
using Xunit;
using AppContext = ScaleTool.Core.AppContext;

namespace ScaleTool.Tests
{
    /// <summary>各项功能所依赖的规则、分支和出错路径。</summary>
    public class RuleTests
    {
        [Fact]
        public void PhoneRule_FormatThenFieldOrder()
        {
            string error;
            // "199" with 11 digits is accepted. The bad cases cover a "128" prefix, 10 and 12
            // digits, a letter, and a leading space, so the phone is not trimmed before the format
            // check.
            Assert.True(LoginValidator.ValidatePhone("19912345678", "p", out error));
            Assert.Null(error);
            foreach (var bad in new[] { "12812345678", "1991234567", "199123456789", "1991234567a", " 19912345678" })
            {
                Assert.False(LoginValidator.ValidatePhone(bad, "p", out error));
                Assert.Equal("手机号格式不正确", error);
            }
            // A blank phone is reported before the empty password, and the password is checked
            // only after the phone format passes.
            Assert.False(LoginValidator.ValidatePhone(" ", "", out error));
            Assert.Equal("请填写手机号", error);
            Assert.False(LoginValidator.ValidatePhone("19912345678", " ", out error));
            Assert.Equal("请填写密码", error);
        }

        [Fact]
        public void NameRule_TrimmedTwoToTwentyThenFieldOrder()
        {
            string error;
            // " ab " is accepted because the length is counted after trimming: " a " trims to 1
            // character and fails, and 20 characters pass while 21 fail.
            Assert.True(LoginValidator.ValidateName(" ab ", "p", "s", out error));
            Assert.True(LoginValidator.ValidateName(new string('名', 20), "p", "s", out error));
            foreach (var bad in new[] { " a ", new string('名', 21) })
            {
                Assert.False(LoginValidator.ValidateName(bad, "p", "s", out error));
                Assert.Equal("账号长度需在 2-20 字符之间", error);
            }
            // With every field empty the account message wins. Then the password is checked, then
            // the shop name, so only the first missing field is reported.
            Assert.False(LoginValidator.ValidateName("", "", "", out error));
            Assert.Equal("请填写账号", error);
            Assert.False(LoginValidator.ValidateName("ab", "", "", out error));
            Assert.Equal("请填写密码", error);
            Assert.False(LoginValidator.ValidateName("ab", "p", " ", out error));
            Assert.Equal("请填写店铺名", error);
        }

        [Fact]
        public void LoginForm_BadInputShowsRedMessageWithoutRequest_WrongPasswordShowsServerMessage()
        {
            using (var api = new FakeApi(r => "{\"code\":0,\"msg\":\"密码错误\",\"data\":null}"))
            {
                JobTests.WithLoginForm(api, login =>
                {
                    var error = Ui.Find<Label>(login, "lblError");
                    // Triples of phone, password and expected message. Each input is rejected
                    // locally, and the label must be visible and Crimson.
                    var cases = new[] { "", "p", "请填写手机号", "1380000000", "p", "手机号格式不正确", "13800000001", "", "请填写密码" };
                    for (int i = 0; i < cases.Length; i += 3)
                    {
                        JobTests.Login(login, cases[i], cases[i + 1]);
                        Assert.Equal(cases[i + 2], error.Text);
                        Assert.True(error.Visible);
                        Assert.Equal(System.Drawing.Color.Crimson, error.ForeColor);
                    }
                    // None of the rejected inputs may reach the server.
                    Assert.Empty(api.Requests);

                    JobTests.Login(login, "13800000001", "wrong");
                    // Code 0 from the server shows its msg text, and the button is enabled again.
                    // A null PendingForm shows that no follow-up form was opened.
                    Ui.Until(() => error.Text == "密码错误" && Ui.Find<Button>(login, "btnLogin").Enabled);
                    Assert.Null(Priv.PendingForm);
                    login.Dispose();
                });
            }
        }

        [Fact]
        public void Start_RefusedTokenIsClearedAndNoTokenGoesToLogin()
        {
            using (var api = new FakeApi(r => "{\"code\":-2,\"msg\":\"请先登录\"}"))
            {
                Ui.Run(() =>
                {
                    JobTests.Reset(api);
                    // With no saved token, startup goes to the login form without making any
                    // request.
                    Assert.IsType<LoginForm>(Priv.Call(Priv.Program, "BuildStartupForm"));
                    Assert.Empty(api.Requests);

                    Storage.SaveToken("refused");
                    // The server refuses the saved token with code -2, so startup clears it from
                    // both storage and AppContext and falls back to login.
                    Assert.IsType<LoginForm>(Priv.Call(Priv.Program, "BuildStartupForm"));
                    Assert.Null(Storage.GetToken());
                    Assert.Null(AppContext.Token);
                });
            }
        }

        [Fact]
        public void Start_ApiUrlFromProgramConfigAndRunKeyPointsAtExe()
        {
            var exe = typeof(LoginForm).Assembly.Location;
            // API_URL is read from the config file of the program's assembly, not the test's.
            var url = ConfigurationManager.OpenExeConfiguration(exe).AppSettings.Settings["API_URL"].Value;
            Assert.Equal("http://127.0.0.1:8090", url);

            Priv.Call(Priv.Program, "RegisterAutoStart");
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                // The Run value holds the exe path in quotes, so a path with spaces stays one
                // argument.
                Assert.Equal("\"" + exe + "\"", key.GetValue("都域工具箱"));
            }
        }

        /// <summary>
        /// FakeApi answers by request path. A path missing from this table makes the lookup throw
        /// inside the fake.
        /// </summary>
        private static readonly Dictionary<string, string> Answers = new Dictionary<string, string>
        {
            { "/data", "{\"code\":1,\"data\":{\"id\":7,\"name\":\"张三\"}}" },
            { "/message", "{\"code\":1,\"data\":null,\"message\":\"已下发\"}" },
            { "/200", "{\"code\":200,\"data\":5}" },
            { "/nocode", "{\"data\":{\"id\":3}}" },
            { "/zero", "{\"code\":0,\"msg\":\"店铺名不正确\"}" },
            { "/expired", "{\"code\":-4}" },
            { "/nologin", "{\"code\":-2}" },
            { "/other", "{\"code\":5}" },
            { "/html", "<html>502</html>" }
        };

        [Fact]
        public void ApiClient_SuccessShapesAndRequest()
        {
            using (var api = new FakeApi(r => Answers[r.Path]))
            {
                // The base has a trailing slash and the path "data" has none, yet it reaches
                // "/data", so the client joins the two with a single slash either way.
                AppContext.BaseUrl = api.BaseUrl + "/";
                AppContext.Token = "tok";
                Assert.Equal("张三", ApiClient.Get<UserInfoModel>("data").name);
                // When data is null, the message field is returned as the string result.
                Assert.Equal("已下发", ApiClient.Get<string>("/message"));
                // Both code 1 and code 200 count as success.
                Assert.Equal(5, ApiClient.Get<int>("/200"));
                // A reply with no code at all is treated as success and its data is used.
                Assert.Equal(3, ApiClient.Get<UserInfoModel>("/nocode").id);
                Assert.Equal(7, ApiClient.Post<UserInfoModel>("/data", new { name = "价格" }).id);
                // The POST must carry the current token and send the object as a JSON body.
                var post = api.Find("POST /data").Single();
                Assert.Equal("tok", post.Token);
                Assert.Equal("价格", (string)JObject.Parse(post.Body)["name"]);
            }
        }

        [Fact]
        public void ApiClient_ErrorShapes()
        {
            using (var api = new FakeApi(r => Answers[r.Path]))
            {
                AppContext.BaseUrl = api.BaseUrl;
                // Code 0 becomes an ApiException whose message is the server's msg.
                var zero = Assert.Throws<ApiException>(() => ApiClient.Get<object>("/zero"));
                Assert.Equal(0, zero.Code);
                Assert.Equal("店铺名不正确", zero.Message);

                Storage.SaveToken(AppContext.Token = "old");
                // Code -4 throws TokenExpiredException with a fixed message and wipes the token
                // from storage and AppContext.
                var expired = Assert.Throws<TokenExpiredException>(() => ApiClient.Get<object>("/expired"));
                Assert.Equal("登录已过期", expired.Message);
                Assert.Null(Storage.GetToken());
                Assert.Null(AppContext.Token);
                // Code -2 also counts as an expired login, but with its own fixed message.
                Assert.Equal("请先登录", Assert.Throws<TokenExpiredException>(() => ApiClient.Get<object>("/nologin")).Message);

                // An unlisted code with no msg gets a generic message.
                Assert.Equal("未知错误", Assert.Throws<ApiException>(() => ApiClient.Get<object>("/other")).Message);
                // A body that is not JSON is reported as code -1 with a format-error prefix.
                var html = Assert.Throws<ApiException>(() => ApiClient.Get<object>("/html"));
                Assert.Equal(-1, html.Code);
                Assert.StartsWith("响应格式错误", html.Message);

                api.Status = 500;
                // HTTP 500 does not hide a JSON body: its msg is still used.
                Assert.Equal("店铺名不正确", Assert.Throws<ApiException>(() => ApiClient.Get<object>("/zero")).Message);
                // A port from Net.FreePort on another loopback address, where the test expects no
                // listener. Both GET and POST then fail with code -1.
                AppContext.BaseUrl = "http://127.0.0.2:" + Net.FreePort();
                Assert.Equal(-1, Assert.Throws<ApiException>(() => ApiClient.Get<object>("/zero")).Code);
                Assert.Equal(-1, Assert.Throws<ApiException>(() => ApiClient.Post<object>("/zero", new { name = "价格" })).Code);
            }
        }

        [Fact]
        public void Storage_MissingOrCorruptReadsEmpty_NullRemovesOnlyThatKey()
        {
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ScaleTool", "config.json");
            Storage.Set("print_station_name", "柜台");
            // Deleting the file makes reads return null rather than throw.
            File.Delete(file);
            Assert.Null(Storage.Get("print_station_name"));
            // A corrupt file also reads as empty.
            File.WriteAllText(file, "{not json");
            Assert.Null(Storage.GetToken());

            Storage.Set("print_station_name", "柜台");
            Storage.SaveToken("t");
            // ClearToken removes only the token key: the station name survives, and the word
            // "token" is gone from the file.
            Storage.ClearToken();
            Assert.Null(Storage.GetToken());
            Assert.Equal("柜台", Storage.Get("print_station_name"));
            Assert.DoesNotContain("token", File.ReadAllText(file));
        }

        [Fact]
        public void SocketUrls_FollowBaseUrlScheme()
        {
            AppContext.Token = "a b";
            AppContext.BaseUrl = "http://shop.example:8080/";
            // For http, the scheme becomes ws, the base port 8080 and the trailing slash are
            // dropped, and fixed ports 6003 and 9000 are used. The token is URL-escaped, so a
            // space becomes %20.
            Assert.Equal("ws://shop.example:6003?token=a%20b&type=scale_tool", AppContext.WsUrl);
            Assert.Equal("ws://shop.example:9000?token=a%20b&type=print_tool", AppContext.PrintWsUrl);
            AppContext.BaseUrl = "https://shop.example";
            // For https, the scheme becomes wss with no port, and a fixed path per socket is used
            // instead.
            Assert.Equal("wss://shop.example/ws_scale?token=a%20b&type=scale_tool", AppContext.WsUrl);
            Assert.Equal("wss://shop.example/ws_proxy?token=a%20b&type=print_tool", AppContext.PrintWsUrl);
        }

        [Fact]
        public void DahuaScale_ClearAndExactPluCommand()
        {
            using (var scale = new FakeScale())
            {
                var dahua = new DahuaScale("127.0.0.2", scale.Port);
                // Connect takes its own host and port; here they repeat the constructor values.
                dahua.Connect("127.0.0.2", scale.Port);
                dahua.ClearPlu();
                // Clearing the PLU table sends a single fixed command.
                Assert.Equal("!0IA", scale.Commands.Take());
                // PLU 补到 4 位；条码取后 5 位；12.345 元按银行家舍入为 1234 分；计数 1；保鲜 7 天；
                // 名称转全角后 GBK（苹 C6BB 果 B9FB Ａ A3C1）每字节记 |b-160|。
                Assert.True(dahua.SendPlu("12", "6901234567892", 12.345m, "苹果A", 1, 7));
                // The whole frame is compared as one string, so any change in field width, order
                // or padding fails here.
                Assert.Equal("!0V0012A0167892001234" + "1" + "000000" + "007" + "01" + new string('0', 50)
                    + "B382725910333C00D00E", scale.Commands.Take());
                dahua.Close();
            }
        }

        [Fact]
        public void Dispatcher_PartialFailWhenScaleSilent_FailWhenUnreachable()
        {
            JobTests.ClearTodayLog();
            var goods = new List<ScaleGoodsItem>
            {
                new ScaleGoodsItem { Plu = 1, GoodsName = "苹果", GoodsBarCode = "1", SalesPrice = "1" },
                new ScaleGoodsItem { Plu = 2, GoodsName = "香蕉", GoodsBarCode = "2", SalesPrice = "x" }
            };
            // The fake scale gives no answer to the command for PLU 2, which also has the
            // unparsable price "x".
            using (var scale = new FakeScale { Answers = cmd => !cmd.StartsWith("!0V0002") })
            {
                ScaleDispatcher.Instance.Start();
                ScaleDispatcher.Instance.Enqueue(new SyncTask { ScaleId = 81, Ip = "127.0.0.2", Port = scale.Port, Goods = goods });
                ScaleDispatcher.Instance.Enqueue(new SyncTask { ScaleId = 82, Ip = "127.0.0.2", Port = Net.FreePort(), Goods = goods });
                // The test waits up to 30 s for the entry of the unreachable scale 82, then reads
                // both logs.
                Ui.Until(() => LogManager.GetEntries(82).Any(), 30000);
            }
            var partial = LogManager.GetEntries(81).Single();
            Assert.Equal("partial_fail", partial.Result);
            Assert.Equal(1, partial.SuccessCount);
            Assert.Equal(1, partial.FailCount);
            // Detail lists each PLU padded to 4 digits with its name and outcome, separated by ";
            // ".
            Assert.Equal("PLU0001 苹果: 成功; PLU0002 香蕉: 失败", partial.Detail);
            var fail = LogManager.GetEntries(82).Single();
            Assert.Equal("fail", fail.Result);
            Assert.Equal(2, fail.FailCount);
            // When the connection fails, no item is sent, so every item counts as a failure and
            // Detail begins with the connection error.
            Assert.StartsWith("连接失败: ", fail.Detail);
        }

        [Fact]
        public void LogDetail_ResultPerPlu_WithoutGoodsShowsDetailText()
        {
            Ui.Run(() =>
            {
                var entry = new LogEntry
                {
                    ScaleName = "生鲜秤", Result = "partial_fail", SuccessCount = 1, FailCount = 1,
                    Goods = new[] { 1, 2, 3 }.Select(p => new ScaleGoodsItem { Plu = p, GoodsName = "品" + p }).ToList(),
                    Detail = "PLU0001 品1: 成功; PLU0002 品:2: 失败"
                };
                using (var form = new LogDetailForm(entry))
                {
                    var grid = form.Controls.OfType<DataGridView>().Single();
                    Assert.Equal(new[] { "成功", "失败", "-" },
                        grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["colResult"].Value).ToArray());
                }
                // Without goods there is no per-item grid, and the raw Detail text is shown as a
                // label instead.
                entry.Goods = null;
                entry.Detail = "连接失败: 拒绝连接";
                using (var form = new LogDetailForm(entry))
                {
                    Assert.Contains(JobTests.AllControls(form).OfType<Label>(), l => l.Text == "连接失败: 拒绝连接");
                }
            });
        }

        [Fact]
        public void SyncForUnknownScale_IsSkippedAndLogged()
        {
            JobTests.ClearTodayLog();
            using (var scale = new FakeScale())
            using (var server = new FakeSocketServer(6003))
            {
                AppContext.BaseUrl = "http://127.0.0.2:1";
                // Only scale 71 is registered, so the pushed id 99 is unknown.
                ScaleRegistry.Update(new[] { new ScaleInfo { Id = 71, Ip = "127.0.0.2", Port = scale.Port } });
                ScaleDispatcher.Instance.Start();
                var client = new ScaleWebSocketClient();
                client.Connect();
                try
                {
                    Ui.Until(() => server.Peers == 1);
                    server.Send("{\"id\":99,\"goods\":[{\"plu\":1,\"goods_name\":\"苹果\"}]}");
                    // An unknown scale is logged under id 0 with a skip message.
                    Ui.Until(() => LogManager.GetEntries(0).Any(e => e.Detail == "未知 scale_id=99，跳过"));
                    string command;
                    // No command may reach the scale within 3 s, and no sync entry may be written.
                    Assert.False(scale.Commands.TryTake(out command, 3000));
                    Assert.Empty(LogManager.GetEntries().Where(e => e.Action == "sync"));
                }
                finally { client.Stop(); }
            }
        }
    }
}

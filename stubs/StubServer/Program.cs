// 替身（stand-in），不是真实服务：门店后台服务器。只为在本机跑通 ScaleTool 的各项功能。
// - HTTP 接口（App.config 的 API_URL，http://127.0.0.1:8090）：登录、用户信息、门店配置、登录日志、秤列表、下发同步、打印回报；
// - 秤通道 ws://127.0.0.1:6003（type=scale_tool）与打印通道 ws://127.0.0.1:9000（type=print_tool）；
// - 代替其他角色的两个接口：POST /stub/scale_list_updated（后台改了秤）、POST /stub/print_job（手机发起电脑打印）；
// - 大华秤替身见 DahuaScaleStub.cs。
// 在本目录下用 dotnet run 启动；门店、秤、商品、用户在本目录的 data.json，每次请求重新读取（改了即生效）；
// 登录发出的 token 记在本目录的 tokens.json，重启后仍有效；删掉它，已发的 token 就都被拒（code -2）。
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

// Runs local HTTP and WebSocket endpoints, plus the scale listener on port 4001. Every request
// rereads data.json. Sign-in issues one random token per matching shop account and saves that
// token's user and shop ids in tokens.json. The other endpoints find their caller through that
// token. Sync and the /stub endpoints push JSON text to connected WebSocket clients, filtered by
// type, by shop or by registered station.
Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
var dataPath = Path.GetFullPath("data.json");
var plain = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
var tokensPath = Path.GetFullPath("tokens.json");
var tokens = File.Exists(tokensPath)
    ? JsonSerializer.Deserialize<ConcurrentDictionary<string, int[]>>(File.ReadAllText(tokensPath))
    : new ConcurrentDictionary<string, int[]>();
var sockets = new ConcurrentDictionary<StubSocket, byte>();

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
// All three ports serve every route, so HTTP calls and both WebSocket channels work on any of
// them. A socket's role comes only from its type query value, never from the port it connected to.
builder.WebHost.UseUrls("http://127.0.0.1:8090", "http://127.0.0.1:6003", "http://127.0.0.1:9000");
builder.WebHost.UseShutdownTimeout(TimeSpan.FromSeconds(1));
var app = builder.Build();
app.UseWebSockets();

JsonNode Data() => JsonNode.Parse(File.ReadAllText(dataPath));
JsonNode ShopOf(JsonNode data, int id) => data["shops"].AsArray().First(s => (int)s["id"] == id);
IResult Reply(int code, string msg, object data = null) => Results.Json(new { code, msg, data });

// 按 token 找出登录的用户和门店；找不到时为 null（接口回 code -2）。
(JsonNode User, JsonNode Shop)? Who(string token)
{
    if (string.IsNullOrEmpty(token) || !tokens.TryGetValue(token, out var who)) return null;
    var data = Data();
    return (data["users"].AsArray().First(u => (int)u["id"] == who[0]), ShopOf(data, who[1]));
}

IResult Authed(HttpRequest req, Func<JsonNode, JsonNode, IResult> handle)
{
    var who = Who(req.Headers["token"]);
    return who == null ? Reply(-2, "请先登录") : handle(who.Value.User, who.Value.Shop);
}

async Task<int> Broadcast(Func<StubSocket, bool> match, Func<StubSocket, string> text)
{
    var targets = sockets.Keys.Where(match).ToList();
    await Task.WhenAll(targets.Select(s => s.Send(text(s))));
    return targets.Count;
}

app.MapPost("/v2/user/signin", async (HttpRequest req) =>
{
    var body = await JsonNode.ParseAsync(req.Body);
    var data = Data();
    bool byPhone = (int)body["way"] == 2;
    var user = data["users"].AsArray().FirstOrDefault(u =>
        byPhone ? (string)u["phone"] == (string)body["phone"] : (string)u["name"] == (string)body["name"]);
    if (user == null) return Reply(0, "账号不存在");
    if ((string)user["password"] != (string)body["password"]) return Reply(0, "密码错误");
    var accounts = user["accounts"].AsArray()
        .Select(a => (Shop: ShopOf(data, (int)a["shop"]), Roles: a["roles"]))
        .Where(a => byPhone || (string)a.Shop["name"] == (string)body["supermarket_name"])
        .Select(a =>
        {
            var token = Guid.NewGuid().ToString("N");
            tokens[token] = new[] { (int)user["id"], (int)a.Shop["id"] };
            string logo = (string)a.Shop["logo"];
            return new
            {
                name = (string)user["name"],
                supermarket_logo = string.IsNullOrEmpty(logo) ? "" : $"{req.Scheme}://{req.Host}/{logo}",
                supermarket_name = (string)a.Shop["name"],
                token,
                roles = a.Roles
            };
        }).ToList();
    if (accounts.Count == 0) return Reply(0, "店铺名不正确");
    File.WriteAllText(tokensPath, JsonSerializer.Serialize(tokens));
    Console.WriteLine($"登录 way={body["way"]} {user["name"]}：{accounts.Count} 个账号");
    return Reply(1, "登录成功", accounts);
});

app.MapGet("/logo.png", () => Results.File(Path.GetFullPath("logo.png"), "image/png"));

app.MapGet("/v2/supermarket/user_info", (HttpRequest req) => Authed(req, (user, shop) =>
    Reply(1, "", new { id = (int)user["id"], name = (string)user["name"], header = "" })));

// The two precision values are fixed for every shop rather than read from data.json.
app.MapGet("/v2/supermarket/config", (HttpRequest req) => Authed(req, (user, shop) =>
    Reply(1, "", new { supermarket_id = (int)shop["id"], supermarket_name = (string)shop["name"], price_precise = 2, num_precise = 3 })));

app.MapGet("/v2/user/record_login_log", (HttpRequest req) => Authed(req, (user, shop) =>
{
    Console.WriteLine($"登录日志：{user["name"]} @ {shop["name"]}");
    return Reply(1, "ok");
}));

app.MapGet("/v2/scale/list", (HttpRequest req, int? per_page) => Authed(req, (user, shop) =>
    Reply(1, "", shop["scales"].AsArray().Take(per_page ?? 15))));

app.MapPost("/v2/scale/{id:int}/sync", (HttpRequest req, int id) => Authed(req, (user, shop) =>
{
    if (!shop["scales"].AsArray().Any(s => (int)s["id"] == id)) return Reply(0, "秤不存在");
    var goods = shop["goods"].AsArray();
    var message = new JsonObject { ["id"] = id, ["goods"] = goods.DeepClone() }.ToJsonString(plain);
    int sent = Broadcast(s => s.Type == "scale_tool" && s.Shop == (int)shop["id"], s => message).Result;
    Console.WriteLine($"下发同步：秤 {id}，{goods.Count} 件商品，发给 {sent} 个传秤工具");
    return Reply(1, "ok", $"{goods.Count} 件商品已发给 {sent} 个传秤工具");
}));

app.MapPost("/api/print_tool/report", async (HttpRequest req) =>
{
    var body = await JsonNode.ParseAsync(req.Body);
    return Authed(req, (user, shop) =>
    {
        Console.WriteLine("打印结果回报：" + body.ToJsonString(plain));
        return Reply(1, "ok");
    });
});

// 后台改了秤（先改 data.json）：通知所有传秤工具重新拉秤列表。
app.MapPost("/stub/scale_list_updated", async () =>
{
    int sent = await Broadcast(s => s.Type == "scale_tool", s => "{\"type\":\"scale_list_updated\"}");
    Console.WriteLine($"秤列表已更新，通知 {sent} 个传秤工具");
    return Reply(1, "ok", sent);
});

// 手机发起电脑打印：把一张单据发给已登记的打印工具；请求体里的字段（如 station_id、printer_name）覆盖默认值。
app.MapPost("/stub/print_job", async (HttpRequest req) =>
{
    var extra = req.ContentLength > 0 ? (await JsonNode.ParseAsync(req.Body)).AsObject() : new JsonObject();
    string station = (string)extra["station_id"];
    // With no station_id in the body, every registered print tool gets the job. Each tool gets its
    // own job_id, and any body field replaces the built-in one of the same name, type included.
    int sent = await Broadcast(s => s.Registration != null && (station == null || (string)s.Registration["station_id"] == station), s =>
    {
        var job = new JsonObject
        {
            ["type"] = "print_job",
            ["job_id"] = Guid.NewGuid().ToString("N"),
            ["number"] = "XS" + DateTime.Now.ToString("yyyyMMddHHmmss"),
            ["print_name"] = "销售单",
            ["printer_name"] = (string)s.Registration["default_printer"],
            ["lodop_command"] = new JsonArray("LODOP.PRINT_INIT('销售单');", "LODOP.ADD_PRINT_TEXT(10,10,300,30,'单号 ' + template_vars.number);"),
            ["template_vars"] = new JsonObject { ["number"] = "XS0001", ["balance"] = -20.5, ["before_balance"] = 0 }
        };
        foreach (var pair in extra) job[pair.Key] = pair.Value?.DeepClone();
        Console.WriteLine("发出打印任务：" + job.ToJsonString(plain));
        return job.ToJsonString(plain);
    });
    return Reply(sent > 0 ? 1 : 0, sent > 0 ? "ok" : "没有已登记的打印工具", sent);
});

app.Use(async (HttpContext ctx, RequestDelegate next) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest)
    {
        await next(ctx);
        return;
    }
    var who = Who(ctx.Request.Query["token"]);
    if (who == null)
    {
        ctx.Response.StatusCode = 401;
        return;
    }
    var socket = new StubSocket(await ctx.WebSockets.AcceptWebSocketAsync(), ctx.Request.Query["type"], (int)who.Value.Shop["id"]);
    sockets[socket] = 0;
    Console.WriteLine($"{socket.Type} 已连接：{who.Value.User["name"]} @ {who.Value.Shop["name"]}（端口 {ctx.Connection.LocalPort}）");
    for (string text; (text = await socket.Receive()) != null;)
    {
        if (text == "hello")
        {
            await socket.Send("ok");
            continue;
        }
        JsonNode message;
        try { message = JsonNode.Parse(text); } catch { continue; }
        if ((string)message?["type"] == "print_tool_register")
        {
            socket.Registration = message;
            Console.WriteLine("打印工具登记：" + text);
            await socket.Send("{\"type\":\"print_tool_registered\"}");
        }
    }
    sockets.TryRemove(socket, out _);
    Console.WriteLine($"{socket.Type} 已断开");
});

_ = DahuaScaleStub.Run(4001);
Console.WriteLine("后台替身：http://127.0.0.1:8090，秤通道 :6003，打印通道 :9000");
app.Run();

/// <summary>一条已连上的工具长连接；发送加锁，多个请求可同时往里发。</summary>
class StubSocket(WebSocket ws, string type, int shop)
{
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    public string Type => type;
    public int Shop => shop;
    public JsonNode Registration;

    public async Task Send(string text)
    {
        await _sendLock.WaitAsync();
        try { await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, default); }
        catch (Exception) { }
        finally { _sendLock.Release(); }
    }

    /// <summary>读一条完整的文本消息；连接关闭或出错时返回 null。</summary>
    public async Task<string> Receive()
    {
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        try
        {
            while (true)
            {
                var r = await ws.ReceiveAsync(buffer, default);
                if (r.MessageType == WebSocketMessageType.Close) return null;
                message.Write(buffer, 0, r.Count);
                if (r.EndOfMessage) return Encoding.UTF8.GetString(message.ToArray());
            }
        }
        catch (Exception) { return null; }
    }
}

// 替身（stand-in），不是真实设备：大华条码秤。在 127.0.0.1 的秤端口上收 ScaleTool 发来的、以 CR LF 结尾的指令，
// 每条回一个短应答，并把收到的指令原样打印，外加它的含义（清空 PLU，或一条 PLU 的号、条码、价格、计数/称重、名称）。
using System.Net;
using System.Net.Sockets;
using System.Text;

/// <summary>
/// Accepts loopback TCP connections and splits each byte stream into commands that end in CR LF,
/// decoded as GBK. It prints every command with a reading of what it means, and answers each one
/// with the same fixed three-byte reply, whether or not it recognizes the command.
/// </summary>
static class DahuaScaleStub
{
    private static readonly byte[] Reply = Encoding.ASCII.GetBytes("0\r\n");

    public static async Task Run(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"大华秤替身：127.0.0.1:{port}");
        while (true)
        {
            _ = Serve(await listener.AcceptTcpClientAsync());
        }
    }

    private static async Task Serve(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var gbk = Encoding.GetEncoding("GBK");
            var line = new List<byte>();
            var buffer = new byte[4096];
            Console.WriteLine("秤：已连接 " + client.Client.RemoteEndPoint);
            try
            {
                for (int n; (n = await stream.ReadAsync(buffer)) > 0;)
                {
                    for (int i = 0; i < n; i++)
                    {
                        line.Add(buffer[i]);
                        if (line.Count < 2 || line[^2] != 0x0D || line[^1] != 0x0A) continue;
                        string command = gbk.GetString(line.ToArray(), 0, line.Count - 2);
                        line.Clear();
                        Console.WriteLine("秤收到 " + command + Environment.NewLine + "    = " + Describe(command, gbk));
                        await stream.WriteAsync(Reply);
                    }
                }
            }
            catch (IOException) { }
            Console.WriteLine("秤：连接关闭");
        }
    }

    /// <summary>按指令格式读出含义：!0IA 清空 PLU；!0V 为一条 PLU（号 4 位、A、条码 7 位、价格 6 位分、计数标志……B 名称 C）。</summary>
    private static string Describe(string command, Encoding gbk)
    {
        if (command == "!0IA") return "清空 PLU";
        if (command == "!0HA") return "清空报表";
        int b = command.IndexOf('B', 83), c = command.IndexOf('C', b + 1);
        if (!command.StartsWith("!0V") || b < 0 || c < 0) return "未知指令";
        var name = new byte[(c - b - 1) / 2];
        for (int i = 0; i < name.Length; i++)
        {
            // 名称每字节记作 |字节-160| 的两位十进制；全角/汉字的 GBK 字节都大于 160。
            name[i] = (byte)(160 + int.Parse(command.Substring(b + 1 + i * 2, 2)));
        }
        return $"PLU {command.Substring(3, 4)} 条码 {command.Substring(8, 7)} 价格 {int.Parse(command.Substring(15, 6)) / 100m:0.00} 元 "
            + (command[21] == '1' ? "计数" : "称重") + " 名称 " + gbk.GetString(name);
    }
}

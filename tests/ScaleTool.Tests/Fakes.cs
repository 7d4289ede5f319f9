/*
 * Test helpers for the ScaleTool UI tests. FakeApi answers the backend HTTP calls and records each
 * request. FakeScale reads commands that end in CR LF. FakeSocketServer speaks just enough
 * WebSocket to accept the tool's channels on a fixed port. Ui runs every form test on one STA
 * thread fed from a queue, and its Until loop is what pumps window messages while a test waits:
 * dialog timers and awaited continuations only advance inside Until. Priv reaches private fields,
 * methods and the Program type by reflection. Parallel test runs are turned off for the whole
 * assembly, because the fixed ports 6003 and 9000, the single Ui thread and the app's static state
 * are all shared.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScaleTool.Tests
{
    /// <summary>测试里的其他方都在 127.0.0.2 上，不和本机 127.0.0.1 上跑着的替身抢端口。</summary>
    static class Net
    {
        public static readonly IPAddress Host = IPAddress.Parse("127.0.0.2");

        /// <summary>
        /// Asks the OS for a free port by binding port 0 on the test address, reads back the number
        /// it was given and releases it, so the caller can bind that port itself; FakeApi needs
        /// this because an HttpListener prefix must name an explicit port.
        /// </summary>
        public static int FreePort()
        {
            var l = new TcpListener(Host, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }

    public class ApiRequest
    {
        public string Method, Path, Token, Body;
    }

    /// <summary>后台 HTTP 接口：每个请求记下来，交给 Handle 给出 JSON 应答（{base} 换成本接口地址）；/logo.png 给一张图。</summary>
    public sealed class FakeApi : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public readonly string BaseUrl = "http://127.0.0.2:" + Net.FreePort();
        public readonly ConcurrentQueue<ApiRequest> Requests = new ConcurrentQueue<ApiRequest>();
        /// <summary>
        /// Public and replaceable while the listener runs: the next request uses whatever delegate
        /// is set at that moment.
        /// </summary>
        public Func<ApiRequest, string> Handle;
        /// <summary>
        /// Applies to every response, the logo included, while the body still comes from the
        /// handler.
        /// </summary>
        public int Status = 200;

        public FakeApi(Func<ApiRequest, string> handle)
        {
            Handle = handle;
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            // The serve loop runs on a pool thread and ends when Dispose closes the listener.
            Task.Run(Serve);
        }

        /// <summary>
        /// Builds the success envelope {code:1, msg:"", data}; Ok(null) gives data:null.
        /// </summary>
        public static string Ok(object data)
        {
            return JsonConvert.SerializeObject(new { code = 1, msg = "", data });
        }

        /// <summary>
        /// Matches on "METHOD /path" with the query string left out, since AbsolutePath has none;
        /// for example "GET /v2/scale/list" also matches /v2/scale/list?page=1.
        /// </summary>
        public ApiRequest[] Find(string methodAndPath)
        {
            return Requests.Where(r => r.Method + " " + r.Path == methodAndPath).ToArray();
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws once the listener is closed, and that is how Dispose ends
                // this loop.
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                var req = new ApiRequest
                {
                    Method = ctx.Request.HttpMethod,
                    Path = ctx.Request.Url.AbsolutePath,
                    Token = ctx.Request.Headers["token"],
                    Body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd()
                };
                // The request is recorded before any answer is built, so Find sees it even while
                // the handler is still running.
                Requests.Enqueue(req);
                byte[] body;
                if (req.Path == "/logo.png")
                {
                    // Every request for /logo.png gets a freshly drawn 8×8 PNG, enough for the app
                    // to load a non-null image.
                    var png = new MemoryStream();
                    new System.Drawing.Bitmap(8, 8).Save(png, System.Drawing.Imaging.ImageFormat.Png);
                    body = png.ToArray();
                }
                else
                {
                    body = Encoding.UTF8.GetBytes((Handle(req) ?? Ok(null)).Replace("{base}", BaseUrl));
                }
                ctx.Response.StatusCode = Status;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    /// <summary>大华秤：收 CR LF 结尾的指令，记下来；Answers 为 false 的指令不回应答。</summary>
    public sealed class FakeScale : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a port; the Port property reads that number back, and it is only
        /// meaningful after the constructor has called Start.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(Net.Host, 0);
        /// <summary>
        /// A blocking queue, so a test can Take commands in arrival order and wait for the next
        /// one.
        /// </summary>
        public readonly BlockingCollection<string> Commands = new BlockingCollection<string>();
        public Func<string, bool> Answers = cmd => true;
        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        public FakeScale()
        {
            _listener.Start();
            Task.Run(Serve);
        }

        /// <summary>
        /// Serves one connection at a time: the next client is accepted only after the current one
        /// has closed.
        /// </summary>
        private async Task Serve()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); } catch { return; }
                var s = client.GetStream();
                var line = new List<byte>();
                for (int b; (b = s.ReadByte()) >= 0;)
                {
                    line.Add((byte)b);
                    // A command ends with byte 13 followed by 10, and those two bytes are dropped
                    // before decoding as GBK; for example the bytes ! 0 I A 13 10 give "!0IA".
                    if (line.Count < 2 || line[line.Count - 2] != 13 || b != 10) continue;
                    var cmd = Encoding.GetEncoding("GBK").GetString(line.ToArray(), 0, line.Count - 2);
                    line.Clear();
                    Commands.Add(cmd);
                    // When Answers returns false, the client gets no "0\r\n" for that command, so
                    // a test can make the scale stay silent.
                    if (Answers(cmd)) s.Write(new byte[] { (byte)'0', 13, 10 }, 0, 3);
                }
                client.Close();
            }
        }

        public void Dispose()
        {
            // Stopping the listener ends the accept loop; a connection already being served keeps
            // reading until its client closes.
            _listener.Stop();
        }
    }

    /// <summary>服务器的一条 WebSocket 通道（:6003 秤、:9000 打印）：握手、收发文本帧，够客户端用即可。</summary>
    public sealed class FakeSocketServer : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly List<Stream> _peers = new List<Stream>();
        public readonly BlockingCollection<string> Received = new BlockingCollection<string>();
        public string LastPath;

        public FakeSocketServer(int port)
        {
            _listener = new TcpListener(Net.Host, port);
            // The port is fixed because the app's channels use 6003 and 9000; ReuseAddress lets
            // the next test bind the same port right after this one is disposed.
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Start();
            Task.Run(Accept);
        }

        /// <summary>
        /// Counts connections that have finished the handshake and have not yet closed.
        /// </summary>
        public int Peers { get { lock (_peers) return _peers.Count; } }

        private async Task Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); } catch { return; }
                var _ = Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            var s = client.GetStream();
            // The upgrade request is read one byte at a time up to the blank line, so no frame
            // bytes after it are consumed.
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n")) head.Append((char)s.ReadByte());
            // The request target is the second space-separated token of the request line, for
            // example "/?token=tok&type=scale_tool".
            LastPath = head.ToString().Split(' ')[1];
            var key = Regex.Match(head.ToString(), @"Sec-WebSocket-Key:\s*(\S+)", RegexOptions.IgnoreCase).Groups[1].Value;
            // The accept value is base64(SHA-1(key + the fixed WebSocket GUID)), as the WebSocket
            // handshake requires; a wrong value makes the client refuse the upgrade.
            var accept = Convert.ToBase64String(SHA1.Create().ComputeHash(
                Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            var reply = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            s.Write(reply, 0, reply.Length);
            lock (_peers) _peers.Add(s);
            try
            {
                while (true)
                {
                    // The low nibble of the first byte is the opcode (1 for text, 8 for close),
                    // and 0x7F strips the mask bit from the length byte. At end of stream ReadByte
                    // gives -1, which reads as opcode 15 and length 127; ReadN then throws and the
                    // loop ends.
                    int op = s.ReadByte() & 0x0F, len = s.ReadByte() & 0x7F;
                    // 126 means a 16-bit big-endian length follows: the bytes 0x01 0x2C give 300.
                    if (len == 126) len = (s.ReadByte() << 8) | s.ReadByte();
                    // Client frames are always masked, so four mask bytes are read unconditionally
                    // and XORed over the payload in turn.
                    var mask = ReadN(s, 4);
                    var data = ReadN(s, len);
                    for (int i = 0; i < data.Length; i++) data[i] ^= mask[i % 4];
                    if (op == 8) break;
                    // Other opcodes, such as ping or continuation, are read and dropped.
                    if (op == 1) Received.Add(Encoding.UTF8.GetString(data));
                }
            }
            catch (Exception) { }
            lock (_peers) _peers.Remove(s);
            client.Close();
        }

        private static byte[] ReadN(Stream s, int n)
        {
            var buf = new byte[n];
            for (int got = 0, r; got < n; got += r)
            {
                if ((r = s.Read(buf, got, n - got)) <= 0) throw new EndOfStreamException();
            }
            return buf;
        }

        public void Send(string text)
        {
            var data = Encoding.UTF8.GetBytes(text);
            // Server frames go out unmasked. 0x81 is FIN plus the text opcode, followed by the
            // length: one byte below 126, otherwise 126 and two big-endian bytes (300 gives 126,
            // 0x01, 0x2C).
            var frame = new List<byte> { 0x81 };
            if (data.Length < 126) frame.Add((byte)data.Length);
            else frame.AddRange(new byte[] { 126, (byte)(data.Length >> 8), (byte)data.Length });
            frame.AddRange(data);
            // The same frame is written to every connected peer.
            lock (_peers) foreach (var p in _peers) p.Write(frame.ToArray(), 0, frame.Count);
        }

        /// <summary>等一条满足条件的上行消息（心跳 hello 之外），等的时候照常泵界面消息。</summary>
        public string WaitFor(Func<string, bool> match, int timeoutMs = 40000)
        {
            string found = null, text;
            // Messages that don't match are taken off the queue and dropped, so a later WaitFor
            // will not see them. When called on the Ui thread, Until keeps pumping messages while
            // it waits.
            Ui.Until(() =>
            {
                while (found == null && Received.TryTake(out text)) if (match(text)) found = text;
                return found != null;
            }, timeoutMs);
            return found;
        }

        public void Dispose()
        {
            _listener.Stop();
            // Closing the peer streams makes each client see its connection drop.
            lock (_peers) foreach (var p in _peers) p.Close();
        }
    }

    /// <summary>
    /// 窗体测试都在同一条 STA 线程上跑（Mono 的 WindowsFormsSynchronizationContext 只认头一个用它的线程，
    /// 和程序一样只有一条界面线程时 await 才回得来）；消息泵由 Until 驱动，弹窗由计时器接手。
    /// </summary>
    static class Ui
    {
        /// <summary>
        /// Actions queued by Run; the single Ui thread executes them one after another.
        /// </summary>
        private static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();
        /// <summary>
        /// The static initializer starts the thread the first time Ui is touched, and every later
        /// test shares it.
        /// </summary>
        private static readonly Thread Thread = StartThread();

        private static Thread StartThread()
        {
            var t = new Thread(() =>
            {
                // Installed before any work runs, so forms created on this thread post their await
                // continuations back to it.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (var work in Work.GetConsumingEnumerable()) work();
            }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            return t;
        }

        /// <summary>
        /// Blocks the test thread until body has run on the Ui thread, then rethrows any exception
        /// with its original stack trace, so the real failure is reported.
        /// </summary>
        public static void Run(Action body)
        {
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Work.Add(() =>
                {
                    try { body(); }
                    catch (Exception e) { error = e; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>
        /// Polls done every 20 ms and throws TimeoutException once timeoutMs has passed.
        /// </summary>
        public static void Until(Func<bool> done, int timeoutMs = 15000)
        {
            var sw = Stopwatch.StartNew();
            while (!done())
            {
                if (sw.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("没有到达期望的状态");
                // Only the Ui thread pumps here; elsewhere the loop just sleeps between checks.
                if (System.Threading.Thread.CurrentThread == Thread) Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }

        /// <summary>每 50 ms 找一次满足 match 的打开窗体，交给 act，act 返回 true 即结束。</summary>
        public static void OnDialog(Func<Form, bool> match, Func<Form, bool> act)
        {
            // A Windows Forms timer ticks only while its thread pumps messages, either inside
            // Until or inside the modal loop of a dialog shown with ShowDialog. That lets a test
            // act on a dialog that blocks the code that opened it, as long as OnDialog is called
            // on the Ui thread.
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.Cast<Form>().FirstOrDefault(match);
                // While act returns false the timer keeps polling, for example until a dialog has
                // finished loading; the timer is disposed only after act accepts.
                if (form != null && act(form)) timer.Dispose();
            };
            timer.Start();
        }

        /// <summary>接下一个消息框：把文字交给 seen，再关掉它。</summary>
        public static void OnMessageBox(Action<string> seen)
        {
            // The form is matched by its type name, and its text is read from the private
            // msgbox_text field.
            OnDialog(f => f.GetType().Name == "MessageBoxForm", box =>
            {
                seen((string)Priv.Get(box, "msgbox_text"));
                box.Close();
                return true;
            });
        }

        public static T Find<T>(Control root, string name) where T : Control
        {
            // Searches all descendants by name; Single throws when no control or several controls
            // match.
            return (T)root.Controls.Find(name, true).Single();
        }

        public static void Click(Control c)
        {
            // OnClick is protected, so it is invoked by reflection; unlike PerformClick, this also
            // works on labels and other non-button controls.
            Priv.Call(c, "OnClick", EventArgs.Empty);
        }
    }

    static class Priv
    {
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// The app's Program type, found through the assembly that holds LoginForm.
        /// </summary>
        public static readonly Type Program = typeof(LoginForm).Assembly.GetType("ScaleTool.Program");

        public static object Get(object obj, string name)
        {
            // Walks up the base types because GetField does not return private fields declared on
            // a base class.
            for (var t = obj.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(name, Any);
                if (f != null) return f.GetValue(obj);
            }
            throw new MissingFieldException(name);
        }

        public static object Call(object obj, string name, params object[] args)
        {
            // Passing a Type calls a static method on that type; anything else calls an instance
            // method on obj.
            var type = obj as Type ?? obj.GetType();
            for (var t = type; t != null; t = t.BaseType)
            {
                // The overload is chosen from the runtime types of args, so every argument must be
                // non-null.
                var m = t.GetMethod(name, Any, null, args.Select(a => a.GetType()).ToArray(), null);
                if (m != null) return m.Invoke(obj is Type ? null : obj, args);
            }
            throw new MissingMethodException(name);
        }

        public static Form PendingForm
        {
            // A static field of Program, read and written by reflection; tests watch it for the
            // next form the app hands over.
            get { return (Form)Program.GetField("PendingForm", Any).GetValue(null); }
            set { Program.GetField("PendingForm", Any).SetValue(null, value); }
        }
    }
}

/*
 * Runs the print-station side. StartAsync probes the local print control through LodopHost and
 * then connects the print websocket. Each time the socket opens, the station registers its
 * identity and printer list on the UI thread, and the server's acknowledgement sets Registered.
 * Incoming print_job messages are chained onto one task, so jobs run one at a time in arrival
 * order. Each job prints on the UI thread, its result is posted back over HTTP, and then JobDone
 * fires.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ScaleTool.Core;
using ScaleTool.Http;
using ScaleTool.Scale;

namespace ScaleTool.Print
{
    /// <summary>
    /// 打印工具端服务：连接服务器「打印工具」通道、注册本机打印机（回传打印控件可用打印机列表）、
    /// 接收打印任务。
    /// </summary>
    public class PrintToolService
    {
        private readonly PrintToolClient _client = new PrintToolClient();
        private readonly Control _ui;
        private LodopHost _host;
        private Task _queue = Task.FromResult(0);     // 任务串行队列
        /// <summary>
        /// Only StartAsync checks this flag, so jobs already queued keep running after Stop.
        /// </summary>
        private bool _stopped;

        public WsState State { get; private set; } = WsState.Disconnected;
        public bool Registered { get; private set; }
        public bool Watermark => _host != null && _host.UsingFallback;
        public LodopInfo Lodop { get; private set; } = new LodopInfo();

        public event Action Changed;
        /// <summary>每个任务结束后回调，供主窗口刷新日志。</summary>
        public event Action<PrintJobLog> JobDone;

        public static string DefaultPrinter
        {
            get => Storage.Get(KeyPrinter) ?? string.Empty;
            // Empty or null removes the stored key, and the getter then returns an empty string.
            set => Storage.Set(KeyPrinter, string.IsNullOrEmpty(value) ? null : value);
        }

        public PrintToolService(Control ui)
        {
            _ui = ui;
            _client.StateChanged += s =>
            {
                State = s;
                // Any state other than Connected clears Registered, so after a reconnect the
                // station counts as registered only once the server acknowledges again.
                if (s != WsState.Connected)
                {
                    Registered = false;
                }
                RaiseChanged();
            };
            // Registration is posted to the UI thread on every open, so each reconnect registers
            // again.
            _client.Opened += () => OnUi(async () => await RegisterAsync());
            _client.MessageReceived += OnMessage;
        }

        public async Task StartAsync()
        {
            // RefreshAsync uses _host, so StartAsync must run before it.
            _host = new LodopHost();
            await RefreshLodopAsync();
            // 检测打印控件要十几秒，这期间窗口可能已退出登录或退出：停了就不再连。
            if (!_stopped)
            {
                _client.Connect();
            }
        }

        public void Stop()
        {
            _stopped = true;
            _client.Stop();
        }

        /// <summary>重新探测 CLodop 状态 + 重新注册。</summary>
        public async Task RefreshAsync()
        {
            await RefreshLodopAsync();
            await RegisterAsync();
        }

        private async Task RefreshLodopAsync()
        {
            Lodop = await _host.GetInfoAsync();
            PrintLog.Write(Lodop.Installed
                ? "打印控件已就绪 " + Lodop.Version + ",打印机 " + Lodop.Printers.Length + " 台"
                : "打印控件不可用:" + Lodop.Error);
            RaiseChanged();
        }

        /// <summary>把本机打印机列表注册到服务器。</summary>
        private Task RegisterAsync()
        {
            var defPrinter = DefaultPrinter;
            // A saved default printer that is no longer in the list is replaced by the control's
            // own default, so a stale choice is not sent.
            if (string.IsNullOrEmpty(defPrinter) || Array.IndexOf(Lodop.Printers, defPrinter) < 0)
            {
                defPrinter = Lodop.DefaultPrinter;
            }
            var msg = new JObject
            {
                ["type"] = "print_tool_register",
                ["station_id"] = StationId,
                ["station_name"] = StationName,
                ["lodop_installed"] = Lodop.Installed,
                ["lodop_version"] = Lodop.Version,
                ["printers"] = new JArray(Lodop.Printers),
                ["default_printer"] = defPrinter,
                ["tool_version"] = Assembly.GetExecutingAssembly().GetName().Version.ToString()
            };
            // The method does not await anything and returns a completed task once Send returns.
            _client.Send(msg.ToString(Formatting.None));
            return Task.FromResult(0);
        }

        private void OnMessage(string text)
        {
            JObject msg;
            try
            {
                msg = JObject.Parse(text);
            }
            catch
            {
                return;
            }
            // A missing type reads as null and reaches the final check, so the message is ignored.
            var type = (string)msg["type"];
            if (type == "print_tool_registered")
            {
                Registered = true;
                RaiseChanged();
                return;
            }
            if (type == "error")
            {
                PrintLog.Write("服务器:" + (string)msg["msg"]);
                return;
            }
            if (type != "print_job")
            {
                return;
            }
            PrintLog.Write("收到打印任务 " + (string)msg["number"] + " 模板「" + (string)msg["print_name"]
                + "」打印机「" + (string)msg["printer_name"] + "」");
            // The lock guards the read-and-replace of _queue when two messages arrive at once.
            lock (this)
            {
                // ContinueWith runs whether the previous job succeeded or faulted, so one failure
                // does not stall the queue. Unwrap makes _queue finish when RunJob's task
                // finishes, not when it starts. The first job chains onto the already completed
                // initial task and starts at once.
                _queue = _queue.ContinueWith(_ => RunJob(msg)).Unwrap();
            }
        }

        /// <summary>执行一个打印任务并把结果回报服务器。打印控件在 UI 线程上初始化。</summary>
        private async Task RunJob(JObject job)
        {
            // RunContinuationsAsynchronously keeps the code after the await from running inline
            // inside TrySetResult on the UI thread.
            var tcs = new TaskCompletionSource<PrintResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            OnUi(async () =>
            {
                try
                {
                    tcs.TrySetResult(await _host.PrintAsync(job));
                }
                catch (Exception e)
                {
                    tcs.TrySetResult(new PrintResult { Ok = false, Reason = e.Message });
                }
            });
            // ConfigureAwait(false) lets the blocking report POST run off the UI thread.
            var res = await tcs.Task.ConfigureAwait(false);
            PrintLog.Write((res.Ok ? "打印成功 " : "打印失败 ") + (string)job["number"] + " " + res.Reason);
            try
            {
                // A failed report is only logged, and JobDone still fires with the print result.
                ApiClient.Post<object>("/api/print_tool/report", new System.Collections.Generic.Dictionary<string, object>
                {
                    { "job_id", (string)job["job_id"] },
                    { "success", res.Ok },
                    { "reason", res.Reason }
                });
            }
            catch (Exception e)
            {
                PrintLog.Write("回报打印结果失败:" + e.Message);
            }
            JobDone?.Invoke(new PrintJobLog
            {
                Time = DateTime.Now,
                Number = (string)job["number"],
                PrintName = (string)job["print_name"],
                Printer = (string)job["printer_name"],
                Ok = res.Ok,
                Reason = res.Reason
            });
        }

        private void OnUi(Func<Task> action)
        {
            try
            {
                // A disposed control drops the action without running it.
                if (_ui.IsDisposed)
                {
                    return;
                }
                // BeginInvoke queues the action on the UI thread and returns at once. Exceptions
                // it throws, such as when no window handle exists yet, are swallowed below.
                _ui.BeginInvoke(new Action(async () => await action()));
            }
            catch { }
        }

        private void RaiseChanged()
        {
            Changed?.Invoke();
        }

        /// <summary>
        /// Storage keys for the station settings; renaming one leaves values already saved under
        /// the old key unread.
        /// </summary>
        public const string KeyStationId = "print_station_id";
        public const string KeyStationName = "print_station_name";
        public const string KeyPrinter = "print_default_printer";

        /// <summary>工作站标识:首次运行生成一次并持久化,保证重复认领可传同一标识。</summary>
        public static string StationId
        {
            get
            {
                var id = Storage.Get(KeyStationId);
                if (string.IsNullOrEmpty(id))
                {
                    // The N format gives 32 hex digits without hyphens. The value is stored at
                    // once, so later reads and restarts reuse it.
                    id = Guid.NewGuid().ToString("N");
                    Storage.Set(KeyStationId, id);
                }
                return id;
            }
        }

        /// <summary>工作站名称:默认为机器名,打印工具设置里可修改(留空恢复机器名)。</summary>
        public static string StationName
        {
            get
            {
                var n = Storage.Get(KeyStationName);
                return string.IsNullOrWhiteSpace(n) ? Environment.MachineName : n;
            }
            // Blank input removes the key so the getter falls back to the machine name, and other
            // input is stored trimmed.
            set => Storage.Set(KeyStationName, string.IsNullOrWhiteSpace(value) ? null : value.Trim());
        }
    }
}

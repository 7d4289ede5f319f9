/*
 * Runs C-Lodop printing from a hidden 1×1 window with zero opacity that hosts a WebBrowser
 * control, doing all its work by calling JavaScript functions on the loaded page by name through
 * Call. The constructor sets IE11 emulation, creates the window handles, attaches a ScriptBridge
 * and navigates to HostUrl. GetInfoAsync polls the page's ready function and, if it stays unready
 * for ReadyTimeoutMs, swaps in the embedded Page and sets UsingFallback. PrintAsync runs one job
 * at a time through the shared _pending and _pendingJobId pair. Finish resolves the job and is
 * reached both from PRINT()'s return value and from the page's OnPrintResult callback.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ScaleTool.Print
{
    /// <summary>
    /// 用内嵌 IE 控件跑 C-Lodop。
    /// </summary>
    public sealed class LodopHost : IDisposable
    {
        // 线上页先等 10 秒,超时改用内置页印(带试用水印但能打出来)
        private const int ReadyTimeoutMs = 10000;

        /// <summary>
        /// Upper bound on how long PrintAsync waits for the pending task after doPrint has
        /// returned.
        /// </summary>
        private const int PrintTimeoutMs = 60000;

        /// <summary>
        /// Owner window for _browser. The code here never shows it; only its handle is created so
        /// the control can load pages and run script.
        /// </summary>
        private readonly Form _host;
        private readonly WebBrowser _browser;

        /// <summary>
        /// Call invokes ready, diag, info and doPrint by name on whichever document is loaded, so
        /// the page at this address must define the same functions as Page below.
        /// </summary>
        private const string HostUrl = "http://cs.example/lodop-host.html";

        // 宿主页不可用时换这份再跑,能印出来但带试用水印。
        private const string Page = @"<!DOCTYPE html>
<html><head><meta http-equiv=""X-UA-Compatible"" content=""IE=edge""><meta charset=""utf-8"">
<script>
function loadClodop(port, priority) {
  var s = document.createElement('script');
  s.src = 'http://localhost:' + port + '/CLodopfuncs.js?priority=' + priority;
  document.getElementsByTagName('head')[0].appendChild(s);
}
loadClodop(8000, 1);
loadClodop(18000, 2);

function ready() {
  // IE 内核下 C-Lodop 不一定走 webskt,按「能读到打印机」判断已连上
  try {
    if (typeof getCLodop !== 'function') return '0';
    var L = getCLodop();
    return (L && L.GET_PRINTER_COUNT() > 0) ? '1' : '0';
  } catch (e) { return '0'; }
}

function diag() {
  var s = 'mode=' + document.documentMode + ' getCLodop=' + typeof getCLodop + ' CLODOP=' + (typeof CLODOP);
  try { if (typeof CLODOP !== 'undefined') s += ' webskt=' + (CLODOP.webskt ? CLODOP.webskt.readyState : 'none'); } catch (e) { s += ' err=' + e.message; }
  s += ' scripts=' + document.getElementsByTagName('script').length;
  return s;
}

function info() {
  try {
    var L = getCLodop();
    var n = L.GET_PRINTER_COUNT(), list = [];
    for (var i = 0; i < n; i++) list.push(L.GET_PRINTER_NAME(i));
    var def = '';
    try { def = L.GET_PRINTER_NAME(-1); } catch (e) {}
    return JSON.stringify({ installed: true, version: String(L.VERSION || ''), printers: list, default_printer: def });
  } catch (e) {
    return JSON.stringify({ installed: false, error: String((e && e.message) || e) });
  }
}

var AS_NAME_REMOTES = [
  { field: 'before_balance', names: ['上次欠款（/余额）：', '上次欠款：', '上次余额：'] },
  { field: 'cumulative_money', names: ['累计欠款（/余额）：', '累计欠款：', '累计余额：'] },
  { field: 'balance', names: ['总欠款（/余额）：', '总欠款：', '总余额：'] },
  { field: 'local_money', names: ['本单欠款（/余额）：', '本单欠款：', '本单余额：'] }
];
function repalceName(lodop_command, template_vars) {
  var str = JSON.stringify(lodop_command);
  for (var i = 0; i < AS_NAME_REMOTES.length; i++) {
    var as = AS_NAME_REMOTES[i], replace = as.names[1];
    if (template_vars[as.field] < 0) {
      replace = as.names[2];
      template_vars[as.field] = -template_vars[as.field];
    }
    str = str.replace(as.names[0], replace);
  }
  return { lodop_command: JSON.parse(str), template_vars: template_vars };
}

function doPrint(jobJson) {
  var job = JSON.parse(jobJson);
  try {
    var LODOP = getCLodop();
    var r = repalceName(job.lodop_command, job.template_vars);
    var template_vars = r.template_vars;
    for (var i = 0; i < r.lodop_command.length; i++) eval(r.lodop_command[i]);
    if (job.printer_name) LODOP.SET_PRINTER_INDEX(job.printer_name);
    LODOP.SET_LICENSES('', 'YOUR_LODOP_LICENSE_KEY', '', '');
    LODOP.SET_PRINT_MODE('CATCH_PRINT_STATUS', true);
    LODOP.On_Return = function (taskId, value) {
      // 同 cs-web(lodopPrint.ts):有值即成功(开了 CATCH_PRINT_STATUS 时返回的是任务号)
      var ok = !!value && value !== 'false' && value !== '0';
      window.external.OnPrintResult(job.job_id, ok, '');
    };
    // IE 内核下实测 On_Return 不回调(打印其实成功了),以 PRINT() 的返回值为准:有值即已交给打印机
    return 'RET:' + LODOP.PRINT();
  } catch (e) {
    return String((e && e.message) || e);
  }
}
</script></head><body></body></html>";

        /// <summary>
        /// Non-null only while a PrintAsync call is in flight. Finish clears it before completing
        /// the task, so PrintAsync rejects a second job until then, and a later result for the same
        /// job finds it null and is dropped.
        /// </summary>
        private TaskCompletionSource<PrintResult> _pending;
        private string _pendingJobId;

        /// <summary>线上页不可用,正在用带水印的内置页</summary>
        public bool UsingFallback { get; private set; }

        public LodopHost()
        {
            // IE 控件默认按 IE7 内核渲染,改注册表让它按 IE11 内核跑
            EnsureIe11Emulation();

            _host = new Form
            {
                ShowInTaskbar = false,
                FormBorderStyle = FormBorderStyle.None,
                Size = new Size(1, 1),
                Opacity = 0
            };
            _browser = new WebBrowser
            {
                ScriptErrorsSuppressed = true,
                Dock = DockStyle.Fill
            };
            _host.Controls.Add(_browser);

            // 先创建窗口句柄再导航,否则 ObjectForScripting 赋上去也收不到脚本调用
            _ = _host.Handle;
            _ = _browser.Handle;
            _browser.ObjectForScripting = new ScriptBridge(this);
            // Navigation completes asynchronously and the constructor does not wait for it;
            // readiness is detected later by polling in GetInfoAsync.
            _browser.Navigate(HostUrl);
        }

        /// <summary>取打印控件和打印机信息</summary>
        public async Task<LodopInfo> GetInfoAsync()
        {
            // Trace: the first call polls ready for up to 10 s. If it never answers "1" and the
            // fallback is not yet in use, the diag output is logged and the embedded page is
            // loaded. Once UsingFallback is true, a later timeout does not reload anything.
            if (!await WaitReadyAsync(ReadyTimeoutMs) && !UsingFallback)
            {
                PrintLog.Write("线上打印宿主页不可用(" + Call("diag") + "),改用内置页,打出来会带 Lodop 试用水印");
                UsingFallback = true;
                // The embedded page's script loads CLodopfuncs.js from localhost ports 8000 and
                // 18000. Its ready returns "1" only once getCLodop exists and reports at least one
                // printer.
                _browser.DocumentText = Page;
                await WaitReadyAsync(ReadyTimeoutMs);
            }

            // Re-checked here because the second wait's result is ignored. A C-Lodop install with
            // zero printers also ends up on this branch and is reported as not installed.
            if (Call("ready") != "1")
            {
                PrintLog.Write("打印控件检测:" + Call("diag"));
                return new LodopInfo { Installed = false, Error = "没检测到打印控件(C-Lodop),请安装并确认它在运行" };
            }

            // info returns JSON holding either installed/version/printers/default_printer or
            // installed false with an error. Call yields null when there is no document or the
            // script call throws.
            var reply = Call("info");
            if (string.IsNullOrEmpty(reply))
            {
                return new LodopInfo { Installed = false, Error = "打印控件没有响应" };
            }

            // Any missing field falls back to a safe value: Installed false, empty strings, and an
            // empty printer array.
            var j = JObject.Parse(reply);
            return new LodopInfo
            {
                Installed = (bool?)j["installed"] ?? false,
                Version = (string)j["version"] ?? string.Empty,
                Printers = j["printers"] != null ? j["printers"].ToObject<string[]>() : new string[0],
                DefaultPrinter = (string)j["default_printer"] ?? string.Empty,
                Error = (string)j["error"] ?? string.Empty
            };
        }

        /// <summary>
        /// Polls every 300 ms, so a 10000 ms timeout allows about 34 checks. A null from Call, such
        /// as before the document exists, counts as not ready.
        /// </summary>
        private async Task<bool> WaitReadyAsync(int timeoutMs)
        {
            var started = DateTime.Now;
            while ((DateTime.Now - started).TotalMilliseconds < timeoutMs)
            {
                if (Call("ready") == "1")
                {
                    return true;
                }

                await Task.Delay(300);
            }

            return false;
        }

        /// <summary>打印一份单据。插件回调没到就以 PRINT() 的返回值为准</summary>
        public async Task<PrintResult> PrintAsync(JObject job)
        {
            if (_pending != null)
            {
                return new PrintResult { Ok = false, Reason = "上一张还在打印" };
            }
            // Checked once without waiting, unlike GetInfoAsync, so printing depends on a working
            // page having already been loaded.
            if (Call("ready") != "1")
            {
                return new PrintResult { Ok = false, Reason = "没检测到打印控件(C-Lodop)" };
            }

            // Set before doPrint runs because the page's On_Return callback can reach Finish
            // through ScriptBridge while doPrint is still executing.
            _pending = new TaskCompletionSource<PrintResult>();
            _pendingJobId = (string)job["job_id"];
            var task = _pending.Task;

            // doPrint returns "RET:" plus PRINT()'s result, or an error message. Call also returns
            // the exception text for doPrint, so failures keep their message.
            var reply = Call("doPrint", job.ToString(Formatting.None)) ?? string.Empty;
            PrintLog.Write("PRINT 返回:" + reply);

            if (reply.StartsWith("RET:"))
            {
                var ret = reply.Substring(4);
                // Examples: "RET:12" gives ret "12" and is accepted. "RET:", "RET:false", "RET:0",
                // "RET:undefined" and "RET:null" are rejected, since JavaScript string
                // concatenation turns an undefined or null PRINT() result into those words.
                var accepted = ret.Length > 0 && ret != "false" && ret != "0" && ret != "undefined" && ret != "null";
                Finish(_pendingJobId, accepted, accepted ? string.Empty : "打印机没有接收打印任务");
            }
            else
            {
                // Any reply without the prefix is the script's caught error or Call's exception
                // text. An empty reply is reported as the control not responding.
                Finish(_pendingJobId, false, "打印出错:" + (reply.Length > 0 ? reply : "打印控件没有响应"));
            }

            // Whichever of the two Finish calls arrived first has already fixed the result, and
            // later ones are ignored by Finish's guard.
            if (await Task.WhenAny(task, Task.Delay(PrintTimeoutMs)) != task)
            {
                Finish(_pendingJobId, false, "打印控件无响应");
            }

            return await task;
        }

        /// <summary>插件回调和 PRINT() 返回任意一个到了就结束,按 job_id 对上,防止串单</summary>
        internal void Finish(string jobId, bool ok, string reason)
        {
            // Taken into a local before clearing. A callback for another job id, or one arriving
            // after completion, returns here without touching the pending job.
            var tcs = _pending;
            if (tcs == null || jobId != _pendingJobId)
            {
                return;
            }
            _pending = null;
            // A success always carries an empty reason. A failure with an empty reason, for
            // example a callback that passes '', gets the default "printer did not accept the job"
            // text.
            tcs.TrySetResult(new PrintResult { Ok = ok, Reason = ok ? string.Empty : (string.IsNullOrEmpty(reason) ? "打印机没有接收打印任务" : reason) });
        }

        /// <summary>
        /// Returns the script's result as a string, or null when there is no document or the call
        /// throws. doPrint is the exception: it gets the exception message so PrintAsync can report
        /// it.
        /// </summary>
        private string Call(string fn, params object[] args)
        {
            try
            {
                var doc = _browser.Document;
                if (doc == null)
                {
                    return null;
                }
                var reply = doc.InvokeScript(fn, args);
                return reply == null ? null : reply.ToString();
            }
            catch (Exception e)
            {
                return fn == "doPrint" ? e.Message : null;
            }
        }

        public void Dispose()
        {
            _browser.Dispose();
            _host.Dispose();
        }

        /// <summary>把 WebBrowser 控件的渲染内核设成 IE11(11001),仅影响本程序</summary>
        private static void EnsureIe11Emulation()
        {
            try
            {
                // A per-user key whose value is named by the executable's file name. Any registry
                // failure is swallowed, and the control keeps its default engine.
                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION"))
                {
                    key.SetValue(Path.GetFileName(Application.ExecutablePath), 11001, RegistryValueKind.DWord);
                }
            }
            catch
            {
            }
        }

        /// <summary>给页面脚本回调用的桥</summary>
        [ComVisible(true)]
        public class ScriptBridge
        {
            private readonly LodopHost _owner;

            public ScriptBridge(LodopHost owner)
            {
                _owner = owner;
            }

            /// <summary>
            /// Reached from page script through window.external. It goes through Finish, so a
            /// result whose job id does not match the pending job has no effect.
            /// </summary>
            public void OnPrintResult(string jobId, bool ok, string reason)
            {
                _owner.Finish(jobId, ok, reason);
            }
        }
    }
}

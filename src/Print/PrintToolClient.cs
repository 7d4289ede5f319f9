/*
 * Keeps a WebSocket to Core.AppContext.PrintWsUrl alive on a background task. Connect starts
 * RunLoop, which repeats ConnectOnce and waits 3 s between attempts until Stop cancels the token,
 * then raises Disconnected. Each attempt builds a fresh WebSocket and stores it in _ws so that
 * Send and Stop act on the current one. Two ManualResetEventSlims turn the socket's callbacks into
 * blocking waits, and a "hello" heartbeat is sent every 20 s while the socket is open. Events are
 * raised on socket or background threads, never marshalled to the UI.
 */
using System;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using ScaleTool.Scale;
using WebSocket4Net;

namespace ScaleTool.Print
{
    /// <summary>
    /// 电脑打印的 WebSocket 连接,断线自动重连,每次重连都新建实例
    /// </summary>
    public class PrintToolClient
    {
        private const int HeartbeatIntervalMs = 20000;
        private const int ReconnectDelayMs = 3000;
        private CancellationTokenSource _cts;
        private WebSocket _ws;

        /// <summary>连接状态有变化</summary>
        public event Action<WsState> StateChanged;

        /// <summary>握手成功,调用方上传一次登记信息</summary>
        public event Action Opened;

        /// <summary>收到一条下行消息(多半是打印任务)</summary>
        public event Action<string> MessageReceived;

        public void Connect()
        {
            // A new token source for each Connect. Stop cancels only the most recent one.
            _cts = new CancellationTokenSource();
            Task.Run(() => RunLoop(_cts.Token));
        }

        /// <summary>
        /// Cancels before closing so the loop exits instead of treating the close as a drop and
        /// reconnecting.
        /// </summary>
        public void Stop()
        {
            if (_cts != null)
            {
                _cts.Cancel();
            }
            try
            {
                if (_ws != null)
                {
                    _ws.Close();
                }
            }
            catch
            {
            }
        }

        /// <summary>发一条上行消息,没连上返回 false</summary>
        public bool Send(string text)
        {
            // Read once because the loop thread replaces _ws on every reconnect.
            var ws = _ws;
            if (ws == null || ws.State != WebSocketState.Open)
            {
                return false;
            }
            try
            {
                ws.Send(text);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private void RunLoop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                ConnectOnce(ct);
                if (ct.IsCancellationRequested)
                {
                    break;
                }
                // Raised after every ended attempt, including a first connect that never opened.
                Raise(WsState.Reconnecting);
                try
                {
                    // On Stop, Wait(ct) throws OperationCanceledException. It is swallowed, and
                    // the loop condition then exits.
                    Task.Delay(ReconnectDelayMs, ct).Wait(ct);
                }
                catch
                {
                }
            }
            Raise(WsState.Disconnected);
        }

        private void ConnectOnce(CancellationToken ct)
        {
            var opened = new ManualResetEventSlim(false);
            var closed = new ManualResetEventSlim(false);
            var ws = new WebSocket(Core.AppContext.PrintWsUrl);
            // Limits which TLS versions may be used if the URL is a secure wss address.
            ws.Security.EnabledSslProtocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;
            _ws = ws;

            ws.Opened += (s, e) =>
            {
                opened.Set();
                Raise(WsState.Connected);
                Log("电脑打印已连上服务器");
                if (Opened != null)
                {
                    Opened();
                }
            };
            ws.Error += (s, e) =>
            {
                Log("电脑打印连接出错: " + (e.Exception != null ? e.Exception.Message : "未知错误"));
                // Releasing opened on error, and likewise on close, keeps opened.Wait from
                // blocking forever when the connection fails.
                opened.Set();
                closed.Set();
            };
            ws.Closed += (s, e) =>
            {
                opened.Set();
                closed.Set();
            };
            ws.MessageReceived += (s, e) =>
            {
                // Messages that are exactly "ok" are not forwarded; everything else reaches
                // MessageReceived.
                if (e.Message != "ok" && MessageReceived != null)
                {
                    MessageReceived(e.Message);
                }
            };

            try
            {
                ws.Open();
                // After an error or close, the state is no longer Open, so the heartbeat loop is
                // skipped and the attempt ends.
                opened.Wait(ct);
                while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
                {
                    // Returns true as soon as the socket errors or closes, which ends the attempt.
                    // A plain 20 s timeout returns false and leads to a heartbeat.
                    if (closed.Wait(HeartbeatIntervalMs, ct))
                    {
                        break;
                    }
                    if (ws.State == WebSocketState.Open)
                    {
                        ws.Send("hello");
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                Log("电脑打印连接失败: " + e.Message);
            }
            finally
            {
                try
                {
                    // Closing in finally ensures the old socket is shut before RunLoop opens the
                    // next one.
                    ws.Close();
                }
                catch
                {
                }
            }
        }

        private void Raise(WsState state)
        {
            if (StateChanged != null)
            {
                StateChanged(state);
            }
        }

        private static void Log(string msg)
        {
            PrintLog.Write(msg);
        }
    }
}

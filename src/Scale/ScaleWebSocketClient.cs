/*
 * Keeps a WebSocket link to the server open in the background, reconnecting after each drop, and
 * turns incoming messages into scale sync tasks. Connect starts RunLoop on a pool thread. Each
 * ConnectOnce opens one socket, waits for it to open, then sends a heartbeat every 20 seconds
 * until it closes. A "scale_list_updated" message raises ScaleListUpdated; any other JSON with an
 * id is matched against ScaleRegistry and queued on ScaleDispatcher. Both events are raised from
 * background threads, not the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocket4Net;
using SuperSocket.ClientEngine;
using ScaleTool.Core;
using ScaleTool.Logs;
using ScaleTool.Models;
using ScaleTool.Scales;
using AppContext = ScaleTool.Core.AppContext;

namespace ScaleTool.Scale
{
    public class ScaleWebSocketClient
    {
        private WebSocket4Net.WebSocket _ws;
        private CancellationTokenSource _cts;
        private const int HeartbeatIntervalMs = 20000;
        private const int ReconnectDelayMs = 3000;

        public event Action<WsState> StateChanged;
        public event Action ScaleListUpdated;

        public void Connect()
        {
            _cts = new CancellationTokenSource();
            // The loop runs on a pool thread, so Connect returns at once.
            Task.Run(() => RunLoop(_cts.Token));
        }

        public void Stop()
        {
            // Cancelling ends the open wait, the heartbeat wait and the reconnect delay; closing
            // the socket also wakes the heartbeat wait through its Closed event.
            if (_cts != null) _cts.Cancel();
            TryCloseWs();
        }

        private void RunLoop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                ConnectOnce(ct);
                if (!ct.IsCancellationRequested)
                {
                    WriteSysLog("WebSocket 已关闭，等待重连...");
                    RaiseState(WsState.Reconnecting);
                    // Waits 3 seconds before the next attempt; cancellation during the wait
                    // throws, and the catch lets the loop condition end the loop.
                    try { Task.Delay(ReconnectDelayMs, ct).Wait(ct); }
                    catch { }
                }
            }
            // Raised only once the loop exits because of cancellation.
            RaiseState(WsState.Disconnected);
        }

        private void ConnectOnce(CancellationToken ct)
        {
            string url = AppContext.WsUrl;
            // openedEvent releases the open wait and closedEvent the heartbeat wait; Error and
            // Closed set both, so a failed open does not hang.
            var openedEvent = new ManualResetEventSlim(false);
            var closedEvent = new ManualResetEventSlim(false);

            var ws = new WebSocket4Net.WebSocket(url, "", null, null, "", "", WebSocketVersion.None,
                                        (EndPoint)null, System.Security.Authentication.SslProtocols.None, 0);
            ws.Security.EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls
                | System.Security.Authentication.SslProtocols.Tls11
                | System.Security.Authentication.SslProtocols.Tls12;
            // The server certificate must be trusted and must match the host name.
            ws.Security.AllowUnstrustedCertificate = false;
            ws.Security.AllowNameMismatchCertificate = false;
            // Kept in a field so Stop can close the current socket from another thread.
            _ws = ws;

            ws.Opened += (s, e) =>
            {
                openedEvent.Set();
                WriteSysLog("WebSocket 已连接 " + SafeUrl(url));
                RaiseState(WsState.Connected);
            };
            ws.Error += (s, e) =>
            {
                string msg = e.Exception != null ? e.Exception.Message : "未知错误";
                WriteSysLog("WebSocket 错误: " + msg);
                openedEvent.Set(); closedEvent.Set();
            };
            ws.Closed += (s, e) =>
            {
                openedEvent.Set(); closedEvent.Set();
            };
            ws.MessageReceived += (s, e) =>
            {
                ProcessMessage(e.Message);
            };

            try
            {
                ws.Open();
                openedEvent.Wait(ct);
                if (ct.IsCancellationRequested) return;
                // If the wait ended through Error or Closed, the socket is not open, so this
                // attempt ends and RunLoop retries.
                if (ws.State != WebSocketState.Open) return;

                while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
                {
                    // Returns true once the socket has closed; after 20 seconds without a close it
                    // returns false and a "hello" heartbeat is sent.
                    if (closedEvent.Wait(HeartbeatIntervalMs, ct)) break;
                    if (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
                    {
                        try { ws.Send("hello"); }
                        catch (Exception ex) { WriteSysLog("心跳发送失败: " + ex.Message); break; }
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { WriteSysLog("WebSocket 连接失败: " + ex.Message); }
            finally
            {
                TryCloseWs();
                openedEvent.Dispose(); closedEvent.Dispose();
            }
        }

        private void TryCloseWs()
        {
            try { var ws = _ws; if (ws != null && ws.State == WebSocketState.Open) ws.Close(); }
            catch { }
        }

        private void ProcessMessage(string text)
        {
            // Heartbeat and acknowledgment texts are dropped before JSON parsing.
            if (string.IsNullOrEmpty(text) || text == "ok" || text == "hello" || text == "pong") return;

            JObject obj;
            try { obj = JObject.Parse(text); }
            catch { WriteSysLog("收到非 JSON 消息: " + text); return; }

            var typeToken = obj["type"];
            if (typeToken != null && typeToken.ToString() == "scale_list_updated")
            {
                var handler = ScaleListUpdated;
                if (handler != null) handler();
                return;
            }

            HandleSyncMessage(obj);
        }

        private void HandleSyncMessage(JObject obj)
        {
            var idToken = obj["id"];
            if (idToken == null)
            {
                WriteSysLog("消息缺少 id: " + obj.ToString(Formatting.None));
                return;
            }
            // For example, {"id":3,"goods":[...]} targets the scale registered under id 3.
            int scaleId = idToken.Value<int>();
            ScaleInfo target = ScaleRegistry.Get(scaleId);
            if (target == null)
            {
                WriteSysLog("未知 scale_id=" + scaleId + "，跳过");
                return;
            }

            var goods = new List<ScaleGoodsItem>();
            var goodsToken = obj["goods"];
            // The logged count is the raw array length. A missing or non-array "goods" counts as 0
            // and still queues an empty list, which clears the scale's PLUs.
            int goodsCount = (goodsToken != null && goodsToken.Type == JTokenType.Array) ? ((JArray)goodsToken).Count : 0;
            WriteSysLog("收到同步指令 scale_id=" + scaleId + " 商品数=" + goodsCount);
            if (goodsToken != null && goodsToken.Type == JTokenType.Array)
            {
                foreach (var g in (JArray)goodsToken)
                {
                    // Items that fail to deserialize are skipped and logged, so the task may hold
                    // fewer goods than the logged count.
                    try { goods.Add(g.ToObject<ScaleGoodsItem>()); }
                    catch (Exception ex) { WriteSysLog("商品解析失败，跳过: " + ex.Message); }
                }
            }

            // Address and port come from the registry, not the message, so only scales known to
            // ScaleRegistry are synced.
            ScaleDispatcher.Instance.Enqueue(new SyncTask
            {
                ScaleId = target.Id,
                ScaleName = target.Name,
                Ip = target.Ip,
                Port = target.Port,
                Goods = goods
            });
        }

        private void RaiseState(WsState state)
        {
            var handler = StateChanged;
            if (handler != null) handler(state);
        }

        private static string SafeUrl(string url)
        {
            // Cuts from the first "?token=" onward before logging, so a URL ending "/ws?token=abc"
            // is logged ending "/ws".
            int i = url.IndexOf("?token=", StringComparison.OrdinalIgnoreCase);
            if (i > 0) return url.Substring(0, i);
            return url;
        }

        /// <summary>写入系统日志（连接/断开/错误等非秤操作事件）。
        /// ScaleName 使用 "_ws" 哨兵值，避免与秤的 Ip/Port 字段冲突造成误判。</summary>
        private static void WriteSysLog(string detail)
        {
            try
            {
                LogManager.AddEntry(new LogEntry
                {
                    Start = DateTime.Now, End = DateTime.Now,
                    ScaleId = 0, ScaleName = "_ws",
                    Action = "ws", Result = "info", Detail = detail
                });
            }
            catch { }
        }
    }
}

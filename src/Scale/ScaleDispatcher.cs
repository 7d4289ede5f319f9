/*
 * Runs scale sync jobs one at a time on a single background thread. Callers pass a SyncTask to
 * Enqueue, and the worker that Start creates takes tasks from a blocking queue in arrival order.
 * For each task it connects to the scale, clears its PLUs, sends each good and writes one log
 * entry. Tasks enqueued before Start wait in the queue until the worker runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using ScaleTool.Logs;
using ScaleTool.Models;
using ScaleTool.Scales;

namespace ScaleTool.Scale
{
    public class SyncTask
    {
        public int ScaleId;
        public string ScaleName;
        public string Ip;
        public int Port;
        public List<ScaleGoodsItem> Goods;
    }

    public class ScaleDispatcher
    {
        private static ScaleDispatcher _instance;
        private Thread _worker;
        /// <summary>
        /// Guards Start so repeated calls create only one worker thread.
        /// </summary>
        private volatile bool _started;
        /// <summary>
        /// Unbounded first-in first-out queue; Add does not block, and the worker waits on it while
        /// it is empty.
        /// </summary>
        private readonly BlockingCollection<SyncTask> _queue = new BlockingCollection<SyncTask>();

        public static ScaleDispatcher Instance
        {
            get { return _instance ?? (_instance = new ScaleDispatcher()); }
        }

        public void Start()
        {
            if (_started) return;
            _started = true;
            _worker = new Thread(ProcessLoop);
            // Background thread, so it does not keep the process alive after the last form closes.
            _worker.IsBackground = true;
            _worker.Name = "ScaleDispatcher";
            _worker.Start();
        }

        public void Enqueue(SyncTask task)
        {
            if (task != null) _queue.Add(task);
        }

        private void ProcessLoop()
        {
            foreach (var task in _queue.GetConsumingEnumerable())
            {
                // Any exception that escapes ProcessTask is logged as a full failure so the worker
                // keeps running; the inner catch drops logging errors for the same reason.
                try { ProcessTask(task); }
                catch (Exception ex)
                {
                    try
                    {
                        LogManager.AddEntry(new LogEntry {
                            Start = DateTime.Now, End = DateTime.Now,
                            ScaleId = task != null ? task.ScaleId : 0,
                            ScaleName = task != null ? task.ScaleName : null,
                            Ip = task != null ? task.Ip : null,
                            Action = "sync", Goods = task != null ? task.Goods : null,
                            Result = "fail", SuccessCount = 0,
                            FailCount = task != null && task.Goods != null ? task.Goods.Count : 0,
                            Detail = "dispatcher 异常: " + ex.Message
                        });
                    }
                    catch { }
                }
            }
        }

        private void ProcessTask(SyncTask task)
        {
            DateTime start = DateTime.Now;
            var details = new List<string>();
            int success = 0, fail = 0;

            var scale = new DahuaScale(task.Ip, task.Port);
            try
            {
                scale.Connect(task.Ip, task.Port);
                scale.ClearPlu();

                // 清空 PLU 后等待秤处理完成
                Thread.Sleep(2000);

                if (task.Goods != null)
                {
                    foreach (var item in task.Goods)
                    {
                        decimal price;
                        // Parsing uses the invariant culture, so "12.50" is 12.50 on any locale;
                        // null or unparseable prices become 0 and are still sent.
                        if (!decimal.TryParse(item.SalesPrice, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture,
                                out price))
                            price = 0m;
                        // Only IndefinitePrice 3 sends the counted flag 1; any other value,
                        // including 0, is sent as a weighed item.
                        int isCounting = (item.IndefinitePrice == 3) ? 1 : 0;
                        // The PLU number is padded to four digits, for example 7 becomes "0007".
                        bool ok = scale.SendPlu(item.Plu.ToString("D4"), item.GoodsBarCode,
                            price, item.GoodsName, isCounting, 0);
                        if (ok) success++; else fail++;
                        details.Add("PLU" + item.Plu.ToString("D4") + " " + item.GoodsName + ": " + (ok ? "成功" : "失败"));
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception at any point, even partway through the goods, marks the whole batch
                // as failed and discards the partial counts.
                fail = task.Goods != null ? task.Goods.Count : 0;
                success = 0;
                details.Add("连接失败: " + ex.Message);
            }
            finally { scale.Close(); }

            // No failures gives "success", failures with no successes gives "fail", and a mix
            // gives "partial_fail". For example, 5 goods with 3 sent give "partial_fail"; an empty
            // list gives "success".
            LogManager.AddEntry(new LogEntry
            {
                Start = start, End = DateTime.Now,
                ScaleId = task.ScaleId, ScaleName = task.ScaleName, Ip = task.Ip,
                Action = "sync", Goods = task.Goods,
                Result = (fail == 0 ? "success" : (success == 0 ? "fail" : "partial_fail")),
                SuccessCount = success, FailCount = fail,
                Detail = string.Join("; ", details.ToArray())
            });
        }
    }
}

/*
 * Record of one sync run against one scale, which LogManager stores as a JSON line and
 * LogDetailForm displays.
 */
using System;
using System.Collections.Generic;
using ScaleTool.Scale;

namespace ScaleTool.Logs
{
    public class LogEntry
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public int ScaleId { get; set; }
        public string ScaleName { get; set; }
        public string Ip { get; set; }
        public string Action { get; set; }
        public List<ScaleGoodsItem> Goods { get; set; }
        public string Result { get; set; }       // success / fail
        public int SuccessCount { get; set; }
        public int FailCount { get; set; }
        /// <summary>
        /// Semicolon-separated text that LogDetailForm parses for per-PLU states, or shows as a
        /// message when Goods is null.
        /// </summary>
        public string Detail { get; set; }
    }
}

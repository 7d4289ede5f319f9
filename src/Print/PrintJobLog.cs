/*
 * A plain record of one print attempt, which PrintPanel.AddLog turns into a row of its
 * recent-prints list.
 */
using System;

namespace ScaleTool.Print
{
    /// <summary>一条打印记录</summary>
    public class PrintJobLog
    {
        public DateTime Time;
        public string Number;
        public string PrintName;
        public string Printer;
        public bool Ok;
        public string Reason;
    }
}

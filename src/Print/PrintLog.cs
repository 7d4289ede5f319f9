/*
 * Appends timestamped lines to a per-day UTF-8 file named print_yyyy-MM-dd.log in a logs folder
 * beside the executable, and swallows every I/O error so logging never throws to its callers.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace ScaleTool.Print
{
    /// <summary>电脑打印的运行日志</summary>
    public static class PrintLog
    {
        private static readonly object Lock = new object();

        public static void Write(string message)
        {
            try
            {
                var dir = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath) ?? ".", "logs");
                // The shared lock keeps lines written from the socket thread and the UI thread
                // from interleaving or colliding on the same file.
                lock (Lock)
                {
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(
                        Path.Combine(dir, "print_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log"),
                        DateTime.Now.ToString("HH:mm:ss") + " " + message + Environment.NewLine,
                        Encoding.UTF8);
                }
            }
            catch
            {
            }
        }
    }
}

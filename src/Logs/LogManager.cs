/*
 * Appends sync log entries as one JSON object per line to a daily file in a logs folder beside the
 * running assembly. It reads back the current day's entries, either all of them or those for one
 * scale. One static lock serializes appends and reads within this process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;

namespace ScaleTool.Logs
{
    public static class LogManager
    {
        private static readonly object _lock = new object();
        private static string LogDir()
        {
            // The folder sits beside the executing assembly, so the logs follow the program's
            // install location.
            return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "logs");
        }

        private static string LogPath(DateTime day)
        {
            // The file name carries the day in yyyy-MM-dd form, so a new file starts at local
            // midnight.
            return Path.Combine(LogDir(), "scale_" + day.ToString("yyyy-MM-dd") + ".log");
        }

        public static void AddEntry(LogEntry entry)
        {
            if (entry == null)
            {
                return;
            }
            var dir = LogDir();
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // The file is chosen by the time of writing, not by the entry's Start, so a run that
            // ends after midnight goes into the later day's file.
            var path = LogPath(DateTime.Now);
            var line = JsonConvert.SerializeObject(entry);
            lock (_lock)
            {
                File.AppendAllText(path, line + Environment.NewLine, System.Text.Encoding.UTF8);
            }
        }

        public static List<LogEntry> GetEntries()
        {
            return GetEntries(null);
        }

        public static List<LogEntry> GetEntries(int? scaleId)
        {
            var list = new List<LogEntry>();
            // Only today's file is read, so earlier days are never returned.
            var path = LogPath(DateTime.Now);
            if (!File.Exists(path))
            {
                return list;
            }
            string[] lines;
            lock (_lock)
            {
                lines = File.ReadAllLines(path, System.Text.Encoding.UTF8);
            }
            for (var i = 0; i < lines.Length; i++)
            {
                var line = lines[i];
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
                try
                {
                    // A line that fails to parse is skipped by the empty catch, so one damaged
                    // line does not hide the rest.
                    var entry = JsonConvert.DeserializeObject<LogEntry>(line);
                    if (entry == null)
                    {
                        continue;
                    }
                    if (scaleId != null && entry.ScaleId != scaleId.Value)
                    {
                        continue;
                    }
                    list.Add(entry);
                }
                catch { }
            }
            return list;
        }
    }
}

/*
 * Formats log entries as one-line JSON objects that carry the current game state, queues them, and
 * has one background thread append them to a file. Initialize must run first: it sets the path,
 * creates the folder, rotates an oversized file and starts the writer. Log only builds a string
 * and enqueues it under a shared lock. The writer drains the whole queue at once and writes
 * outside that lock. Before each write, a file of 10 MB or more is rotated into numbered backups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Verse;
using Verse.Sound;
using RimWorld;

namespace AIBreakRecorder
{
    public static class RobustLogger
    {
        private static string _logPath;
        private static readonly Queue<string> _logQueue = new Queue<string>();
        private static readonly object _lock = new object();
        private static Thread _writerThread;
        private static volatile bool _running = true;

        /// <summary>
        /// Size is checked before each batch is written, so a file can grow past this by one batch
        /// before it is rotated.
        /// </summary>
        private const long MaxFileSize = 10 * 1024 * 1024; // 10MB
        /// <summary>
        /// Highest backup suffix kept: with 3 the files are .1, .2 and .3, and whatever would
        /// become .4 is deleted.
        /// </summary>
        private const int MaxBackups = 3;

        public static void Initialize(string logFilePath)
        {
            _logPath = logFilePath;
            string logFolder = Path.GetDirectoryName(_logPath);
            if (!Directory.Exists(logFolder)) Directory.CreateDirectory(logFolder);

            RotateIfNeeded();

            _writerThread = new Thread(ProcessQueue)
            {
                IsBackground = true,
                Priority = ThreadPriority.BelowNormal,
                Name = "RobustLogger-" + Path.GetFileNameWithoutExtension(logFilePath)
            };
            _writerThread.Start();
        }

        public static void Log(string type, string message, Dictionary<string, string> customMetadata = null)
        {
            var sb = new StringBuilder();
            sb.Append("{");
            // Keys are single letters: t is the UTC timestamp in round-trip format, s the entry
            // type and m the message.
            sb.AppendFormat("\"t\":\"{0}\",", DateTime.UtcNow.ToString("o"));
            sb.AppendFormat("\"s\":\"{0}\",", EscapeJson(type));
            sb.AppendFormat("\"m\":\"{0}\"", EscapeJson(message));

            // These defaults are logged when no game is being played, or when reading game state
            // throws; a tick of -1 means no tick was available.
            int tick = -1;
            string state = "MainMenu";
            string speed = "None";
            int pawnCount = 0;

            try
            {
                if (Current.ProgramState == ProgramState.Playing)
                {
                    state = "Playing";
                    tick = Find.TickManager != null ? Find.TickManager.TicksGame : -1;
                    speed = Find.TickManager != null ? Find.TickManager.CurTimeSpeed.ToString() : "Unknown";
                    if (Find.CurrentMap != null && Find.CurrentMap.mapPawns != null)
                    {
                        pawnCount = Find.CurrentMap.mapPawns.AllPawnsCount;
                    }
                }
            }
            catch { }

            sb.AppendFormat(",\"tick\":{0}", tick);
            sb.AppendFormat(",\"state\":\"{0}\"", state);
            sb.AppendFormat(",\"speed\":\"{0}\"", speed);
            sb.AppendFormat(",\"pawns\":{0}", pawnCount);

            if (customMetadata != null && customMetadata.Count > 0)
            {
                sb.Append(",\"meta\":{");
                int i = 0;
                foreach (var kvp in customMetadata)
                {
                    if (i > 0) sb.Append(",");
                    sb.AppendFormat("\"{0}\":\"{1}\"", EscapeJson(kvp.Key), EscapeJson(kvp.Value));
                    i++;
                }
                sb.Append("}");
            }

            sb.Append("}\n");
            lock (_lock)
            {
                _logQueue.Enqueue(sb.ToString());
                // Wakes the writer if it is waiting, so the entry is written without waiting for
                // its one-second timeout.
                Monitor.Pulse(_lock);
            }
        }

        private static string EscapeJson(string val)
        {
            // Null and empty both become an empty JSON string.
            if (string.IsNullOrEmpty(val)) return "";
            return val.Replace("\\", "\\\\")
                      .Replace("\"", "\\\"")
                      .Replace("\n", "\\n")
                      .Replace("\r", "\\r")
                      .Replace("\t", "\\t");
        }

        private static void RotateIfNeeded()
        {
            try
            {
                if (!File.Exists(_logPath)) return;

                var info = new FileInfo(_logPath);
                if (info.Length < MaxFileSize) return;

                // With MaxBackups 3 this moves .2 to .3, then .1 to .2, deleting any file in the
                // way, so that the current log can then become .1.
                for (int i = MaxBackups - 1; i >= 1; i--)
                {
                    string src = $"{_logPath}.{i}";
                    string dst = $"{_logPath}.{i + 1}";
                    if (File.Exists(src))
                    {
                        if (File.Exists(dst)) File.Delete(dst);
                        File.Move(src, dst);
                    }
                }

                string firstBackup = _logPath + ".1";
                if (File.Exists(firstBackup)) File.Delete(firstBackup);
                File.Move(_logPath, firstBackup);
            }
            catch (Exception ex)
            {
                Verse.Log.Warning("RobustLogger rotation error: " + ex.Message);
            }
        }

        private static void ProcessQueue()
        {
            List<string> batch = new List<string>();
            while (_running)
            {
                lock (_lock)
                {
                    while (_logQueue.Count == 0 && _running)
                    {
                        // The timed wait rechecks _running every second even if no Pulse arrives.
                        Monitor.Wait(_lock, 1000);
                    }
                    if (!_running && _logQueue.Count == 0) return;
                    // Drains everything queued so far into one batch, so a single file append
                    // covers many entries.
                    while (_logQueue.Count > 0)
                    {
                        batch.Add(_logQueue.Dequeue());
                    }
                }

                if (batch.Count > 0)
                {
                    try
                    {
                        // Rotation is checked once per batch rather than once per entry.
                        RotateIfNeeded();
                        File.AppendAllText(_logPath, string.Join("", batch));
                    }
                    catch { }
                    // The batch is cleared even when the write failed, so those entries are
                    // dropped rather than retried.
                    batch.Clear();
                }
            }
        }
    }
}

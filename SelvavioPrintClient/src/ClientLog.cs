using System;
using System.IO;
using System.Text;

namespace Selvavio.PrintClient {
    public static class ClientLog {
        static readonly object Gate = new object();

        /// <summary>Show locally only. The file log is the support record.</summary>
        public static event Action<string> Written;

        public static void Write(string level, string message) {
            // The timestamp is local time, and the file name uses the local day, so lines near
            // midnight land in that day's file.
            string line = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] [" + level + "] " + message;
            lock (Gate) {
                Directory.CreateDirectory(AppPaths.Logs);
                File.AppendAllText(Path.Combine(AppPaths.Logs, "client-" + DateTime.Today.ToString("yyyy-MM-dd") + ".log"), line + Environment.NewLine, Encoding.UTF8);
            }
            var handler = Written;
            if (handler == null) return;
            // Each observer is called on its own so one failing handler does not keep the rest
            // from getting the line.
            foreach (Action<string> observer in handler.GetInvocationList()) {
                try { observer(line); }
                // Service polling must not stop because the optional window is closed or a shutdown race occurs.
                catch (Exception) { }
            }
        }

        /// <summary>Remove only dated client logs older than the retention window; keep a minimum of one day.</summary>
        public static void Prune(int days) {
            if (!Directory.Exists(AppPaths.Logs)) return;
            // A value below 1 counts as 1; with days = 7 on the 10th, logs dated before the 3rd
            // are removed.
            DateTime oldest = DateTime.Today.AddDays(-Math.Max(1, days));
            foreach (string file in Directory.GetFiles(AppPaths.Logs, "client-*.log")) {
                string name = Path.GetFileNameWithoutExtension(file); // client-yyyy-MM-dd
                DateTime day;
                // The length check and exact date parse skip client-*.log files that do not follow
                // the dated pattern.
                if (name.Length == "client-0000-00-00".Length && DateTime.TryParseExact(name.Substring(7), "yyyy-MM-dd",
                    null, System.Globalization.DateTimeStyles.None, out day) && day < oldest) {
                    // A log still held open is skipped and tried again on the next prune.
                    try { File.Delete(file); } catch (IOException) {}
                }
            }
        }
    }
}

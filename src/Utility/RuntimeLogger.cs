/*
 * Appends timestamped log lines to a per-day file named yyyyMMdd.log in a Logs folder under the
 * application base directory. A single lock serialises writes from all threads.
 */
using System;
using System.IO;

namespace LabelWorkStation.Utility
{
    /// <summary>
    /// 运行日志，按天追加写入程序目录下 Logs 文件夹中的日志文件
    /// </summary>
    public static class RuntimeLogger
    {
        private static readonly object _lock = new object();

        public static void LogInfo(string message)
        {
            Write("INFO", message);
        }

        public static void LogError(string message, string className = null, string methodName = null)
        {
            Write("ERROR", Where(className, methodName) + message);
        }

        public static void LogException(Exception ex, string message, string className = null, string methodName = null)
        {
            // The exception is appended through its ToString, which includes the type, the message
            // and the stack trace.
            Write("ERROR", Where(className, methodName) + message + Environment.NewLine + ex);
        }

        private static string Where(string className, string methodName)
        {
            // The prefix depends only on className. For example, ("Loader", "Run") gives
            // "[Loader.Run] ", while a null className drops the prefix even when methodName is
            // set.
            return className == null ? "" : String.Format("[{0}.{1}] ", className, methodName);
        }

        private static void Write(string level, string message)
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
            lock (_lock)
            {
                // CreateDirectory does nothing if the folder exists, so it is safe to call on
                // every write.
                Directory.CreateDirectory(folder);
                // The file name and the timestamp read DateTime.Now separately, so a write at
                // midnight can carry the next day's time in the previous day's file.
                File.AppendAllText(Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd") + ".log"),
                    String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, level, message, Environment.NewLine));
            }
        }
    }
}

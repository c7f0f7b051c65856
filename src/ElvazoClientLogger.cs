/*
 * The client's log: every logger writes lines to one file in the temp folder
 * (%TEMP%\ELVAZO\ElvazoClient.log), prefixed with time, process, level and the logging type.
 */
using System;
using System.IO;

namespace ELVAZO.NetworkClient
{
    /// <summary>
    /// Debug methods write at level DEBUG and Client methods at level CLIENT; the Exception
    /// variants add the exception text on the following line.
    /// </summary>
    public interface IElvazoClientLog
    {
        void Debug(string message);
        void DebugFormat(string format, params object[] args);
        void DebugException(Exception ex, string message);
        void DebugFormatException(Exception ex, string format, params object[] args);
        void Client(string message);
        void ClientFormat(string format, params object[] args);
    }

    /// <summary>
    /// Every logger is its own FileLog, but all of them share LogFile and the static writeLock, so
    /// writes from threads of this process never overlap within one file.
    /// </summary>
    public static class ElvazoClientLogger
    {
        private static readonly object writeLock = new object();

        public static string LogFile { get; } = Path.Combine(Path.GetTempPath(), "ELVAZO", "ElvazoClient.log");

        public static IElvazoClientLog GetLogger(Type type)
        {
            // Uses type.FullName as the logger name in every line, so a null type throws here.
            return new FileLog(type.FullName);
        }

        private class FileLog : IElvazoClientLog
        {
            private readonly string name;

            public FileLog(string name) { this.name = name; }

            public void Debug(string message) { Write("DEBUG", message, null); }
            public void DebugFormat(string format, params object[] args) { Write("DEBUG", SafeFormat(format, args), null); }
            public void DebugException(Exception ex, string message) { Write("DEBUG", message, ex); }
            public void DebugFormatException(Exception ex, string format, params object[] args) { Write("DEBUG", SafeFormat(format, args), ex); }
            public void Client(string message) { Write("CLIENT", message, null); }
            public void ClientFormat(string format, params object[] args) { Write("CLIENT", SafeFormat(format, args), null); }

            /// <summary>
            /// Example: format "{0} {1}" with the single argument "a" throws FormatException and is
            /// logged as "{0} {1} a".
            /// </summary>
            private static string SafeFormat(string format, object[] args)
            {
                // a text whose placeholders don't fit its arguments is logged as it is
                try { return string.Format(format, args); }
                catch (FormatException) { return format + " " + string.Join(" ", args); }
            }

            private void Write(string level, string message, Exception ex)
            {
                // Only IOException is swallowed, which covers a file held by another process, so
                // the line is lost without disturbing the caller; other exceptions such as
                // UnauthorizedAccessException still propagate.
                try
                {
                    lock (writeLock)
                    {
                        // The folder is created again before every write, and this does nothing
                        // when it already exists, so a deleted temp folder does not stop logging.
                        Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
                        // Each line holds the time to milliseconds, the process id in brackets,
                        // the level, the logger name, " - " and the message, with the exception
                        // text on its own line when there is one.
                        File.AppendAllText(LogFile, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2} {3} - {4}{5}{6}", DateTime.Now, System.Diagnostics.Process.GetCurrentProcess().Id,
                            level, this.name, message, ex == null ? "" : Environment.NewLine + ex, Environment.NewLine));
                    }
                }
                catch (IOException)
                {
                }
            }
        }
    }
}

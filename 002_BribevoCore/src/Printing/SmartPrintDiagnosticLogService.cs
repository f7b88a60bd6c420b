/*
 * Appends timestamped diagnostic lines to a log file under the user's local application data
 * folder. Each entry is an INFO line for a message or an ERROR line carrying the exception's type,
 * message and stack trace.
 */
using System;
using System.IO;
using System.Text;

namespace Bribevo.Core.Printing
{
    public static class SmartPrintDiagnosticLogService
    {
        /// <summary>
        /// Serializes appends from threads of this process so entries do not interleave.
        /// </summary>
        private static readonly object Gate = new object();

        /// <summary>
        /// Computed once when the type initializes.
        /// </summary>
        public static string LogPath { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelraLor",
            "smartprint-diagnostic.log");

        public static void Write(string message)
        {
            Append("INFO", message, null);
        }

        public static void WriteException(string scope, Exception ex)
        {
            Append("ERROR", scope, ex);
        }

        /// <summary>
        /// A line has the form timestamp [LEVEL] message | ExceptionType: exception message,
        /// followed by the stack trace on its own lines. Any exception while creating the folder or
        /// writing is caught and discarded, so a failed write loses the entry without reaching the
        /// caller.
        /// </summary>
        private static void Append(string level, string message, Exception ex)
        {
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                    var builder = new StringBuilder();
                    builder.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                    builder.Append(" [");
                    builder.Append(level ?? "INFO");
                    builder.Append("] ");
                    builder.Append(message ?? string.Empty);
                    if (ex != null)
                    {
                        builder.Append(" | ");
                        builder.Append(ex.GetType().Name);
                        builder.Append(": ");
                        builder.Append(ex.Message);
                    }

                    builder.AppendLine();
                    if (ex != null && !string.IsNullOrWhiteSpace(ex.StackTrace))
                    {
                        builder.AppendLine(ex.StackTrace);
                    }

                    File.AppendAllText(LogPath, builder.ToString(), Encoding.UTF8);
                }
            }
            catch
            {
            }
        }
    }
}

/*
 * Keeps a set of text values for a title block dialog, and a static logger that appends
 * timestamped INFO or ERROR entries to a file under the user's local application data folder.
 * Write and WriteException both go through Append, which holds a shared lock, creates the folder
 * when needed and swallows any failure while writing.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Bribevo.Core.Ui
{
    /// <summary>
    /// Plain settable strings with no logic of their own; each starts as null.
    /// </summary>
    public sealed class TitleBlockDialogState
    {
        public string RecognitionReferenceText { get; set; }
        public string FrameText { get; set; }
        public string SingleNameText { get; set; }
        public string DrawingNameText { get; set; }
        public string DrawingNoText { get; set; }
        public string DrawingNoSampleText { get; set; }
        public string FillRegionText { get; set; }
        public string FillBlockText { get; set; }
        public string CatalogTextSampleText { get; set; }
        public string CatalogNumberSampleText { get; set; }
        public string CatalogSingleRegionText { get; set; }
        public string CatalogDrawingNameRegionText { get; set; }
        public string CatalogDrawingNameCellText { get; set; }
        public string CatalogDrawingNoRegionText { get; set; }
        public string CatalogDrawingNoCellText { get; set; }
    }

    public static class UiPanelDiagnosticLogService
    {
        /// <summary>
        /// Shared by every writer, so concurrent appends within this process do not interleave
        /// their lines.
        /// </summary>
        private static readonly object Gate = new object();

        /// <summary>
        /// Resolved once, when the type is first used.
        /// </summary>
        public static string LogPath { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ContosoDrafting",
            "ui-panel-diagnostic.log");

        public static void Write(string message)
        {
            Append("INFO", message, null);
        }

        public static void WriteException(string scope, Exception ex)
        {
            // The scope becomes the message text; the exception's type name, message and stack
            // trace follow it.
            Append("ERROR", scope, ex);
        }

        private static void Append(string level, string message, Exception ex)
        {
            try
            {
                lock (Gate)
                {
                    // Runs on every call and does nothing if the folder already exists.
                    Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                    StringBuilder line = new StringBuilder();
                    // Local time, to the millisecond.
                    line.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                    line.Append(" [");
                    line.Append(level ?? "INFO");
                    line.Append("] ");
                    line.Append(message ?? string.Empty);
                    if (ex != null)
                    {
                        line.Append(" | ");
                        line.Append(ex.GetType().Name);
                        line.Append(": ");
                        line.Append(ex.Message);
                    }
                    line.AppendLine();

                    // The stack trace goes on its own lines after the summary line and is skipped
                    // when blank, for example on an exception that was never thrown.
                    if (ex != null && !string.IsNullOrWhiteSpace(ex.StackTrace))
                    {
                        line.AppendLine(ex.StackTrace);
                    }

                    // The whole entry is written in one UTF-8 call; if it fails, the entry is
                    // lost.
                    File.AppendAllText(LogPath, line.ToString(), Encoding.UTF8);
                }
            }
            catch
            {
            }
        }
    }
}

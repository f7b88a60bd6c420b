/*
 * Sends command text to the active drawing and, separately, logs command activity on one drawing
 * to the diagnostic log. The recorder keeps one static event subscription guarded by a lock.
 * Starting detaches any earlier drawing and attaches the current one, stopping detaches it, and
 * status reads both fields under the same lock. While attached, each command start, end, cancel,
 * failure or unknown command writes one log line with the command name, the drawing name and a
 * snapshot of system variables. Start, stop and status can be run as CAD commands or called as
 * static methods that return a message string.
 */
using System;
using GrxCAD.ApplicationServices;
using GrxCAD.Runtime;
using Bribevo.Cad.Abstractions;

namespace Bribevo.Host.GstarCAD
{
    public sealed class GcadCadCommandExecutor : ICadCommandExecutor
    {
        /// <summary>
        /// Returns without doing anything when there is no active drawing or the text is blank, so
        /// neither case raises an error.
        /// </summary>
        public void Execute(string commandText)
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null || string.IsNullOrWhiteSpace(commandText))
            {
                return;
            }

            // The appended space submits the command as Enter would at the command line, and the
            // call queues it rather than running it at once.
            document.SendStringToExecute(commandText + " ", true, false, false);
        }
    }

    public sealed class GcadCadCommandRecorder
    {
        /// <summary>
        /// Guards _document and _isRecording, which are static so every recorder instance and the
        /// static entry points share one subscription.
        /// </summary>
        private static readonly object Gate = new object();
        private static Document _document;
        private static bool _isRecording;

        /// <summary>
        /// Each of the three command names runs the same start logic, and Stop and Status below
        /// follow the same pattern.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_CMDREC_START")]
        [CommandMethod("BRIBEVO_CMDREC_START")]
        [CommandMethod("BRIBEVO_T3REC_START")]
        public void Start()
        {
            StartRecording();
        }

        [CommandMethod("BRIBEVO_GCAD_CMDREC_STOP")]
        [CommandMethod("BRIBEVO_CMDREC_STOP")]
        [CommandMethod("BRIBEVO_T3REC_STOP")]
        public void Stop()
        {
            StopRecording();
        }

        [CommandMethod("BRIBEVO_GCAD_CMDREC_STATUS")]
        [CommandMethod("BRIBEVO_CMDREC_STATUS")]
        [CommandMethod("BRIBEVO_T3REC_STATUS")]
        public void Status()
        {
            WriteStatus();
        }

        /// <summary>
        /// Returns a message for the caller to show. With no active drawing it returns early, and
        /// any earlier subscription stays in place.
        /// </summary>
        internal static string StartRecording()
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return "当前没有活动图纸，无法开始记录。";
            }

            lock (Gate)
            {
                // Detaching first keeps handlers from being attached twice when start runs again,
                // and it moves recording to the newly active drawing instead of adding a second
                // one.
                DetachNoLock();
                _document = document;
                AttachNoLock(document);
                _isRecording = true;
            }

            Write("START recorder drawing=" + Safe(document.Name) + ", log=" + Core.Ui.UiPanelDiagnosticLogService.LogPath);
            document.Editor.WriteMessage("\n已开始记录浩辰命令。请手动执行 TXDC 局部导出，完成后输入 BRIBEVO_GCAD_CMDREC_STOP。日志: " + Core.Ui.UiPanelDiagnosticLogService.LogPath);
            return "已开始记录浩辰T3手动操作。请手动执行 TXDC 局部导出，完成后点“停止记录T3”。日志: " + Core.Ui.UiPanelDiagnosticLogService.LogPath;
        }

        /// <summary>
        /// Works with no active drawing or when nothing is recording, because DetachNoLock returns
        /// at once if no drawing is held and a null drawing name is logged as &lt;empty&gt;.
        /// </summary>
        internal static string StopRecording()
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            lock (Gate)
            {
                DetachNoLock();
                _isRecording = false;
            }

            Write("STOP recorder drawing=" + Safe(document?.Name));
            document?.Editor.WriteMessage("\n已停止记录浩辰命令。日志: " + Core.Ui.UiPanelDiagnosticLogService.LogPath);
            return "已停止记录浩辰T3手动操作。日志: " + Core.Ui.UiPanelDiagnosticLogService.LogPath;
        }

        internal static string WriteStatus()
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            bool enabled;
            string recordedDocument;
            // Both fields are read in one locked block, so the reported flag and drawing name
            // belong to the same moment.
            lock (Gate)
            {
                enabled = _isRecording;
                recordedDocument = _document?.Name ?? string.Empty;
            }

            document?.Editor.WriteMessage("\n浩辰命令记录状态: " + (enabled ? "开启" : "关闭") + "，记录图纸: " + (string.IsNullOrWhiteSpace(recordedDocument) ? "<无>" : recordedDocument) + "，日志: " + Core.Ui.UiPanelDiagnosticLogService.LogPath);
            return "浩辰命令记录状态: " + (enabled ? "开启" : "关闭") + "；记录图纸: " + (string.IsNullOrWhiteSpace(recordedDocument) ? "<无>" : recordedDocument) + "；日志: " + Core.Ui.UiPanelDiagnosticLogService.LogPath;
        }

        /// <summary>
        /// Logs the send whether or not recording is on, and includes the current flag so entries
        /// can be told apart.
        /// </summary>
        internal static void LogBackgroundSend(string caller, string commandText)
        {
            Write("BACKGROUND_SEND caller=" + Safe(caller) + ", command=" + Safe(commandText) + ", active=" + _isRecording);
        }

        /// <summary>
        /// Requires the caller to hold Gate. Subscribes the five events whose handlers below each
        /// write one log line.
        /// </summary>
        private static void AttachNoLock(Document document)
        {
            document.CommandWillStart += OnCommandWillStart;
            document.CommandEnded += OnCommandEnded;
            document.CommandCancelled += OnCommandCancelled;
            document.CommandFailed += OnCommandFailed;
            document.UnknownCommand += OnUnknownCommand;
        }

        /// <summary>
        /// Requires the caller to hold Gate. A failure while unsubscribing is logged and swallowed,
        /// and _document is cleared either way so a later start begins fresh.
        /// </summary>
        private static void DetachNoLock()
        {
            if (_document == null)
            {
                return;
            }

            try
            {
                _document.CommandWillStart -= OnCommandWillStart;
                _document.CommandEnded -= OnCommandEnded;
                _document.CommandCancelled -= OnCommandCancelled;
                _document.CommandFailed -= OnCommandFailed;
                _document.UnknownCommand -= OnUnknownCommand;
            }
            catch (Exception ex)
            {
                Core.Ui.UiPanelDiagnosticLogService.WriteException("GstarCAD CommandRecorder detach", ex);
            }

            _document = null;
        }

        private static void OnCommandWillStart(object sender, CommandEventArgs e)
        {
            WriteCommandEvent("WILL_START", sender as Document, e);
        }

        private static void OnCommandEnded(object sender, CommandEventArgs e)
        {
            WriteCommandEvent("ENDED", sender as Document, e);
        }

        private static void OnCommandCancelled(object sender, CommandEventArgs e)
        {
            WriteCommandEvent("CANCELLED", sender as Document, e);
        }

        private static void OnCommandFailed(object sender, CommandEventArgs e)
        {
            WriteCommandEvent("FAILED", sender as Document, e);
        }

        /// <summary>
        /// Has its own handler because this event carries UnknownCommandEventArgs rather than
        /// CommandEventArgs.
        /// </summary>
        private static void OnUnknownCommand(object sender, UnknownCommandEventArgs e)
        {
            Write("UNKNOWN command=" + Safe(e?.GlobalCommandName) + ", drawing=" + Safe((sender as Document)?.Name) + ", sys=" + SnapshotSystemVariables());
        }

        private static void WriteCommandEvent(string eventName, Document document, CommandEventArgs e)
        {
            Write(eventName + " command=" + Safe(e?.GlobalCommandName) + ", drawing=" + Safe(document?.Name) + ", sys=" + SnapshotSystemVariables());
        }

        /// <summary>
        /// Read when each event fires, so the values reflect the state as the command begins or
        /// finishes.
        /// </summary>
        private static string SnapshotSystemVariables()
        {
            return "CMDNAMES=" + Safe(GetSystemVariable("CMDNAMES")) + ", CMDACTIVE=" + Safe(GetSystemVariable("CMDACTIVE")) + ", FILEDIA=" + Safe(GetSystemVariable("FILEDIA")) + ", CMDDIA=" + Safe(GetSystemVariable("CMDDIA")) + ", DWGNAME=" + Safe(GetSystemVariable("DWGNAME")) + ", DWGPREFIX=" + Safe(GetSystemVariable("DWGPREFIX"));
        }

        private static string GetSystemVariable(string name)
        {
            // A failure reading any variable yields <unavailable> instead of an exception, so one
            // unreadable variable does not stop the event from being logged.
            try
            {
                object value = Application.GetSystemVariable(name);
                return value == null ? string.Empty : Convert.ToString(value);
            }
            catch
            {
                return "<unavailable>";
            }
        }

        private static void Write(string message)
        {
            Core.Ui.UiPanelDiagnosticLogService.Write("GstarCAD CommandRecorder " + (message ?? string.Empty));
        }

        /// <summary>
        /// Keeps each log entry on one line and marks blanks. For example, "A\r\nB" becomes "A  B",
        /// and null or whitespace becomes &lt;empty&gt;.
        /// </summary>
        private static string Safe(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "<empty>" : value.Replace("\r", " ").Replace("\n", " ");
        }
    }
}

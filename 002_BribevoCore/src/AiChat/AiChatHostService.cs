/*
 * Shows one AI chat dialog that is shared by every instance of this service. The dialog is created
 * when there is none or the old one was disposed, then shown, restored if minimized, brought to
 * the front and pinned. Failures are logged and reported through the host's message service
 * instead of being thrown.
 */
using System;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Bribevo.Cad.Abstractions;

namespace Bribevo.Core.AiChat
{
    public sealed class AiChatHostService
    {
        /// <summary>
        /// Static, so an existing dialog keeps the environment and runtime service of the instance
        /// that created it.
        /// </summary>
        private static AiChatDialog _dialog;
        private readonly ICadHostEnvironment _environment;
        private readonly AiChatRuntimeService _runtimeService;

        public AiChatHostService(ICadHostEnvironment environment)
        {
            _environment = environment;
            _runtimeService = new AiChatRuntimeService(environment);
        }

        public void ShowPanel()
        {
            Bribevo.Core.Ui.UiPanelDiagnosticLogService.Write(_environment.Platform + " AiChat ShowPanel begin.");
            try
            {
                if (_dialog == null || _dialog.IsDisposed)
                {
                    Bribevo.Core.Ui.UiPanelDiagnosticLogService.Write(_environment.Platform + " AiChat creating dialog.");
                    _dialog = new AiChatDialog(_environment, _runtimeService);
                    // Clearing the shared field on close makes the next ShowPanel build a new
                    // dialog.
                    _dialog.FormClosed += (sender, args) => _dialog = null;
                }

                if (!_dialog.Visible)
                {
                    Bribevo.Core.Ui.UiPanelDiagnosticLogService.Write(_environment.Platform + " AiChat show dialog.");
                    _dialog.Show();
                }

                if (_dialog.WindowState == FormWindowState.Minimized)
                {
                    _dialog.WindowState = FormWindowState.Normal;
                }

                _dialog.BringToFront();
                _dialog.EnsurePinned();
                Bribevo.Core.Ui.UiPanelDiagnosticLogService.Write(_environment.Platform + " AiChat ShowPanel success.");
            }
            catch (Exception ex)
            {
                // The exception is not rethrown. The message service may be absent, in which case
                // only the log records the failure.
                Bribevo.Core.Ui.UiPanelDiagnosticLogService.WriteException(_environment.Platform + " AiChat ShowPanel", ex);
                _environment?.MessageService?.WriteMessage("AI问答面板打开失败: " + ex.Message + Environment.NewLine + "日志: " + Bribevo.Core.Ui.UiPanelDiagnosticLogService.LogPath);
            }
        }
    }
}

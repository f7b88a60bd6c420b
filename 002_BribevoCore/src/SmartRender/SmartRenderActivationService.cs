/*
 * Declares serializable data contracts for an activation grant and for usage state, plus a host
 * service that opens the smart render panel. The DataMember Order values fix the member order the
 * data contract serializer uses. OpenPortal builds a fresh entry URL, reuses the open panel dialog
 * or creates a new one, and reports success or failure through the host's message service.
 */
using System;
using System.Runtime.Serialization;

namespace Bribevo.Core.SmartRender
{
    [DataContract]
    public sealed class SmartRenderActivationGrantDto
    {
        [DataMember(Order = 1)]
        public string MachineCode { get; set; }

        [DataMember(Order = 2)]
        public long ExpiresUtcTicks { get; set; }

        [DataMember(Order = 3)]
        public int MaxGenerationCount { get; set; }

        [DataMember(Order = 4)]
        public string RandomSalt { get; set; }

        [DataMember(Order = 5)]
        public long IssuedUtcTicks { get; set; }

        [DataMember(Order = 6)]
        public string ProductCode { get; set; }
    }

    [DataContract]
    public sealed class SmartRenderActivationStateDto
    {
        [DataMember(Order = 1)]
        public string ActivationCode { get; set; }

        [DataMember(Order = 2)]
        public int UsedGenerationCount { get; set; }

        [DataMember(Order = 3)]
        public long LastGeneratedUtcTicks { get; set; }
    }

    public sealed class SmartRenderHostService
    {
        /// <summary>
        /// Static, so calls from any service instance reuse the same panel while it is open.
        /// </summary>
        private static SmartRenderPanelDialog _dialog;
        private readonly Bribevo.Cad.Abstractions.ICadHostEnvironment _environment;

        public SmartRenderHostService(Bribevo.Cad.Abstractions.ICadHostEnvironment environment)
        {
            _environment = environment;
        }

        public void OpenPortal()
        {
            try
            {
                // The URL is built before the dialog is touched, so a failure here leaves any open
                // panel unchanged.
                var url = SmartRenderLocalWebHost.Instance.BuildFreshEntryUrl(_environment);
                if (_dialog == null || _dialog.IsDisposed)
                {
                    _dialog = new SmartRenderPanelDialog(_environment);
                    // Clearing the field on close makes the next call create a new dialog.
                    _dialog.FormClosed += (sender, args) => _dialog = null;
                }

                _dialog.ShowPortal(url);
                _environment?.MessageService?.WriteMessage("智慧效果图面板已打开。");
            }
            catch (Exception ex)
            {
                // Failures are logged and reported to the user together with the log path, not
                // rethrown.
                Bribevo.Core.Ui.UiPanelDiagnosticLogService.WriteException("SmartRender OpenPortal", ex);
                _environment?.MessageService?.WriteMessage("智慧效果图打开失败: " + ex.Message + Environment.NewLine + "日志: " + Bribevo.Core.Ui.UiPanelDiagnosticLogService.LogPath);
            }
        }
    }
}

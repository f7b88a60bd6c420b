using System.Windows.Forms;
using Bribevo.Cad.Abstractions;
using Bribevo.Core.PersonalCenter;

namespace Bribevo.Core.Security
{
    /// <summary>
    /// Entry points the hosts call for the smart-security commands; all work goes through
    /// <see cref="SmartSecurityRuntimeService"/>.
    /// </summary>
    public sealed class SmartSecurityHostService
    {
        private static SmartSecurityMainDialog _mainDialog;

        private readonly SmartSecurityRuntimeService _runtimeService;

        /// <summary>
        /// <paramref name="drawingLockBridge"/> may be null; the runtime then falls back to the
        /// exported EmbedLock script. The bridge's runtime monitor is left to the host to install.
        /// </summary>
        public SmartSecurityHostService(ICadHostEnvironment environment, ISmartSecurityDrawingLockBridge drawingLockBridge)
        {
            _runtimeService = new SmartSecurityRuntimeService(environment, drawingLockBridge);
        }

        public string BuildOverviewSummary()
        {
            return _runtimeService.BuildOverviewSummary();
        }

        /// <summary>
        /// Shows the one shared, modeless main panel, creating it when it is missing or was closed.
        /// </summary>
        public void ShowMainPanel()
        {
            if (_mainDialog == null || _mainDialog.IsDisposed)
            {
                _mainDialog = new SmartSecurityMainDialog(this);
                _mainDialog.FormClosed += (sender, args) =>
                {
                    _mainDialog = null;
                };
            }

            if (!_mainDialog.Visible)
            {
                _mainDialog.Show();
            }

            if (_mainDialog.WindowState == FormWindowState.Minimized)
            {
                _mainDialog.WindowState = FormWindowState.Normal;
            }

            _mainDialog.BringToFront();
            _mainDialog.Focus();
        }

        public void ShowDrawingEncryptDialog()
        {
            using (var dialog = new SmartSecurityDrawingEncryptDialog(_runtimeService))
            {
                dialog.ShowDialog();
            }
        }

        public void ShowCommercialSummary()
        {
            using (var dialog = new PersonalCenterTextDialog("澜图设计 - 智慧安全 - 商用加密", _runtimeService.BuildCommercialSummary()))
            {
                dialog.ShowDialog();
            }
        }

        public void ShowProtectionSummary()
        {
            using (var dialog = new PersonalCenterTextDialog("澜图设计 - 智慧安全 - 图纸保护", _runtimeService.BuildProtectionSummary()))
            {
                dialog.ShowDialog();
            }
        }
    }
}

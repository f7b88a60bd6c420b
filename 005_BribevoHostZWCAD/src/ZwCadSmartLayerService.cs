using Bribevo.Core.Layers;

namespace Bribevo.Host.ZWCAD
{
    /// <summary>
    /// The layer jobs on ZWCAD: Core's layer commands over the host environment, and the layer
    /// panel.
    /// </summary>
    internal sealed class ZwCadSmartLayerService
    {
        /// <summary>
        /// One panel shared by every service instance; recreated only after it has been disposed.
        /// </summary>
        private static ZwCadSmartLayerDialog _dialog;

        public ZwCadSmartLayerService(ZwCadHostEnvironment environment)
        {
            Commands = new SmartLayerHostCommandService(environment ?? new ZwCadHostEnvironment());
        }

        public SmartLayerHostCommandService Commands { get; }

        public void ShowPanel()
        {
            if (_dialog == null || _dialog.IsDisposed)
            {
                _dialog = new ZwCadSmartLayerDialog(this);
            }

            if (!_dialog.Visible)
            {
                _dialog.Show();
            }

            if (_dialog.WindowState == System.Windows.Forms.FormWindowState.Minimized)
            {
                _dialog.WindowState = System.Windows.Forms.FormWindowState.Normal;
            }

            _dialog.BringToFront();
            _dialog.Focus();
        }
    }
}

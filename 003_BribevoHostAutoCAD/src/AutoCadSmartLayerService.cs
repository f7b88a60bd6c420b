using Bribevo.Core.Layers;

namespace Bribevo.Host.AutoCAD
{
    /// <summary>
    /// The layer jobs on AutoCAD: Core's layer commands over the host environment, and the layer
    /// panel.
    /// </summary>
    internal sealed class AutoCadSmartLayerService
    {
        /// <summary>
        /// One panel shared by every service instance; recreated only after it has been disposed.
        /// </summary>
        private static AutoCadSmartLayerDialog _dialog;

        public AutoCadSmartLayerService(AutoCadHostEnvironment environment)
        {
            Commands = new SmartLayerHostCommandService(environment ?? new AutoCadHostEnvironment());
        }

        public SmartLayerHostCommandService Commands { get; }

        public void ShowPanel()
        {
            if (_dialog == null || _dialog.IsDisposed)
            {
                _dialog = new AutoCadSmartLayerDialog(this);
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

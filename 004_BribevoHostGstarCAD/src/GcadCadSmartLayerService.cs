using Bribevo.Core.Layers;

namespace Bribevo.Host.GstarCAD
{
    /// <summary>
    /// The layer jobs on GstarCAD: Core's layer commands over the host environment, and the layer
    /// panel.
    /// </summary>
    internal sealed class GcadCadSmartLayerService
    {
        /// <summary>
        /// One panel shared by every service instance; recreated only after it has been disposed.
        /// </summary>
        private static GcadCadSmartLayerDialog _dialog;

        public GcadCadSmartLayerService(GcadCadHostEnvironment environment)
        {
            Commands = new SmartLayerHostCommandService(environment ?? new GcadCadHostEnvironment());
        }

        public SmartLayerHostCommandService Commands { get; }

        public void ShowPanel()
        {
            if (_dialog == null || _dialog.IsDisposed)
            {
                _dialog = new GcadCadSmartLayerDialog(this);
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

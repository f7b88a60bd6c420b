using Bribevo.Core.Layers;

#if GSTARCAD
using AutoCadHostEnvironment = Bribevo.Host.GstarCAD.GcadCadHostEnvironment;
using AutoCadSmartLayerDialog = Bribevo.Host.GstarCAD.GcadCadSmartLayerDialog;
#elif ZWCAD
using AutoCadHostEnvironment = Bribevo.Host.ZWCAD.ZwCadHostEnvironment;
using AutoCadSmartLayerDialog = Bribevo.Host.ZWCAD.ZwCadSmartLayerDialog;
#endif

#if GSTARCAD
namespace Bribevo.Host.GstarCAD
#elif ZWCAD
namespace Bribevo.Host.ZWCAD
#else
namespace Bribevo.Host.AutoCAD
#endif
{
    /// <summary>
    /// The layer jobs of each host (GstarCAD and ZWCAD build this file under their define): Core's
    /// layer commands over the host environment, and the layer panel.
    /// </summary>
#if GSTARCAD
    internal sealed class GcadCadSmartLayerService
#elif ZWCAD
    internal sealed class ZwCadSmartLayerService
#else
    internal sealed class AutoCadSmartLayerService
#endif
    {
        /// <summary>
        /// One panel shared by every service instance; recreated only after it has been disposed.
        /// </summary>
        private static AutoCadSmartLayerDialog _dialog;

#if GSTARCAD
        public GcadCadSmartLayerService(AutoCadHostEnvironment environment)
#elif ZWCAD
        public ZwCadSmartLayerService(AutoCadHostEnvironment environment)
#else
        public AutoCadSmartLayerService(AutoCadHostEnvironment environment)
#endif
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

/*
 * Builds an insert-frame drawing service on the host environment and shows a dialog for frame
 * name, scale and orientation. Only an OK result triggers insertion, and the runtime summary is
 * passed straight through.
 */
using Bribevo.Cad.Abstractions;
using Bribevo.Core.InsertFrame;
using System.Windows.Forms;

namespace Bribevo.Host.GstarCAD
{
    internal sealed class GcadCadInsertFrameService
    {
        private readonly InsertFrameDrawingService _service;

        public GcadCadInsertFrameService(GcadCadHostEnvironment environment)
        {
            // The cast hands the environment over as an ICadHostEnvironment; a null environment
            // stays null.
            _service = new InsertFrameDrawingService((ICadHostEnvironment)environment);
        }

        public void ShowDialogAndInsert()
        {
            using (var dialog = new GcadCadInsertFrameDialog(_service))
            {
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                // The dialog's selections are read only after OK, while the dialog is still
                // undisposed.
                _service.InsertFrame(dialog.SelectedFrameName, dialog.SelectedScale, dialog.SelectedOrientation);
            }
        }

        public string BuildRuntimeSummary()
        {
            return _service.BuildRuntimeSummary();
        }
    }
}

/*
 * Connects the shared frame-drawing service to AutoCAD. One service instance is used by both the
 * dialog and the insertion that follows it. Only an OK result inserts a frame, using the dialog's
 * selected name, scale and orientation. The runtime summary comes straight from the service.
 */
using Bribevo.Core.InsertFrame;

namespace Bribevo.Host.AutoCAD
{
    internal sealed class AutoCadInsertFrameService
    {
        private readonly InsertFrameDrawingService _service;

        public AutoCadInsertFrameService(AutoCadHostEnvironment environment)
        {
            _service = new InsertFrameDrawingService(environment);
        }

        public void ShowDialogAndInsert()
        {
            using (var dialog = new AutoCadInsertFrameDialog(_service))
            {
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }

                _service.InsertFrame(dialog.SelectedFrameName, dialog.SelectedScale, dialog.SelectedOrientation);
            }
        }

        public string BuildRuntimeSummary()
        {
            return _service.BuildRuntimeSummary();
        }
    }
}

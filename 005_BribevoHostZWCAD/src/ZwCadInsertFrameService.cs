/*
 * Builds a frame-drawing service on the host environment, shows the frame dialog and, on OK,
 * inserts the chosen frame; runtime summaries are passed straight through.
 */
using System.Windows.Forms;
using Bribevo.Core.InsertFrame;

namespace Bribevo.Host.ZWCAD
{
    internal sealed class ZwCadInsertFrameService
    {
        private readonly InsertFrameDrawingService _service;

        public ZwCadInsertFrameService(ZwCadHostEnvironment environment)
        {
            _service = new InsertFrameDrawingService(environment);
        }

        public void ShowDialogAndInsert()
        {
            using (var dialog = new ZwCadInsertFrameDialog(_service))
            {
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                // The three selections are read before the using block disposes the dialog; cancel
                // leaves the drawing untouched.
                _service.InsertFrame(dialog.SelectedFrameName, dialog.SelectedScale, dialog.SelectedOrientation);
            }
        }

        public string BuildRuntimeSummary()
        {
            return _service.BuildRuntimeSummary();
        }
    }
}

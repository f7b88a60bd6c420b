/*
 * Binds the shared insert-frame dialog to this host by passing the drawing service to its base.
 */
using Bribevo.Core.InsertFrame;
using Bribevo.Core.Ui;

namespace Bribevo.Host.GstarCAD
{
    internal sealed class GcadCadInsertFrameDialog : InsertFrameDialogBase
    {
        public GcadCadInsertFrameDialog(InsertFrameDrawingService service)
            : base(service)
        {
        }
    }
}

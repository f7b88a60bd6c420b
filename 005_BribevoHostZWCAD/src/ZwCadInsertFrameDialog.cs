/*
 * Binds the shared insert-frame dialog to this host without adding behaviour beyond its base.
 */
using Bribevo.Core.InsertFrame;
using Bribevo.Core.Ui;

namespace Bribevo.Host.ZWCAD
{
    internal sealed class ZwCadInsertFrameDialog : InsertFrameDialogBase
    {
        public ZwCadInsertFrameDialog(InsertFrameDrawingService service)
            : base(service)
        {
        }
    }
}

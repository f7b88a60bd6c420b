/*
 * Binds the shared frame-insertion dialog to the AutoCAD host and adds no behaviour of its own.
 */
using System.Windows.Forms;
using Bribevo.Core.InsertFrame;
using Bribevo.Core.Ui;

namespace Bribevo.Host.AutoCAD
{
    internal sealed class AutoCadInsertFrameDialog : InsertFrameDialogBase
    {
        public AutoCadInsertFrameDialog(InsertFrameDrawingService service)
            : base(service)
        {
        }
    }
}

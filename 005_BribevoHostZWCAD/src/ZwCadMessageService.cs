/*
 * Writes a line to the active document's command line, starting it on a new line, and does nothing
 * when there is no document or editor.
 */
using Bribevo.Cad.Abstractions;
using ZwApplicationServicesCAD = ZwSoft.ZwCAD.ApplicationServices.Application;

namespace Bribevo.Host.ZWCAD;

public sealed class ZwCadMessageService : ICadMessageService
{
    public void WriteMessage(string message)
    {
        var document = ZwApplicationServicesCAD.DocumentManager.MdiActiveDocument;
        if (document?.Editor is null)
        {
            return;
        }

        document.Editor.WriteMessage("\n" + message);
    }
}

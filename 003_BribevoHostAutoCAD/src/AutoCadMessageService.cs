/*
 * Writes a message to the active drawing's command line on a new line, and does nothing when no
 * document or editor is available.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Bribevo.Cad.Abstractions;

namespace Bribevo.Host.AutoCAD
{
    public sealed class AutoCadMessageService : ICadMessageService
    {
        public void WriteMessage(string message)
        {
            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document?.Editor == null)
            {
                return;
            }

            document.Editor.WriteMessage("\n" + message);
        }
    }
}

/*
 * Reads one line of text, spaces allowed, from the active document's command line. It returns null
 * when there is no document or editor, or when the prompt ends with any status other than OK.
 */
using Bribevo.Cad.Abstractions;
using GrxCAD.ApplicationServices;
using GrxCAD.EditorInput;

namespace Bribevo.Host.GstarCAD
{
    public sealed class GcadCadInputService : ICadInputService
    {
        public string PromptForString(string promptMessage)
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document?.Editor == null)
            {
                return null;
            }

            // The leading newline starts the prompt on a fresh line, and a blank message falls
            // back to a fixed default prompt.
            var options = new PromptStringOptions("\n" + (string.IsNullOrWhiteSpace(promptMessage) ? "Input text:" : promptMessage))
            {
                AllowSpaces = true
            };

            PromptResult result = document.Editor.GetString(options);
            if (result.Status != PromptStatus.OK)
            {
                return null;
            }

            return result.StringResult;
        }
    }
}

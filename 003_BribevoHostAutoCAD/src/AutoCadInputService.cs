/*
 * Asks for one line of text on the active document's command line and returns it. It returns null
 * when there is no document or editor, or when the prompt does not end with OK.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Bribevo.Cad.Abstractions;

namespace Bribevo.Host.AutoCAD
{
    public sealed class AutoCadInputService : ICadInputService
    {
        public string PromptForString(string promptMessage)
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null || document.Editor == null)
            {
                return null;
            }

            // The leading newline starts the prompt on a fresh line, and a blank message falls
            // back to a default. AllowSpaces keeps a space from ending the input.
            var options = new PromptStringOptions("\n" + (string.IsNullOrWhiteSpace(promptMessage) ? "Input text:" : promptMessage));
            options.AllowSpaces = true;

            PromptResult result = document.Editor.GetString(options);
            return result.Status != PromptStatus.OK ? null : result.StringResult;
        }
    }
}

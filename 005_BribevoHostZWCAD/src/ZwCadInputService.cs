/*
 * Asks for a line of text on the active document's command line, returning null when no document
 * or editor exists or the prompt ends without OK.
 */
using Bribevo.Cad.Abstractions;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.EditorInput;

namespace Bribevo.Host.ZWCAD
{
    public sealed class ZwCadInputService : ICadInputService
    {
        public string PromptForString(string promptMessage)
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document?.Editor == null)
            {
                return null;
            }

            // The leading newline starts a fresh prompt line, and a blank message falls back to a
            // default.
            var options = new PromptStringOptions("\n" + (string.IsNullOrWhiteSpace(promptMessage) ? "Input text:" : promptMessage))
            {
                AllowSpaces = true
            };
            var result = document.Editor.GetString(options);
            return result.Status != PromptStatus.OK ? null : result.StringResult;
        }
    }
}

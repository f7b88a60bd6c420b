/*
 * Sends a text command to the command line of AutoCAD's active drawing.
 */
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Bribevo.Cad.Abstractions;
using SwFileDialog = System.Windows.Forms.FileDialog;
using SwOpenFileDialog = System.Windows.Forms.OpenFileDialog;
using SwSaveFileDialog = System.Windows.Forms.SaveFileDialog;
using SwMessageBox = System.Windows.Forms.MessageBox;
using SwTextBox = System.Windows.Forms.TextBox;

namespace Bribevo.Host.AutoCAD;

public sealed class AutoCadCommandExecutor : ICadCommandExecutor
{
    public void Execute(string commandText)
    {
        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        // With no open drawing or blank text there is nothing to run, so the call does nothing.
        if (document == null || string.IsNullOrWhiteSpace(commandText))
        {
            return;
        }

        // The trailing space acts as Enter and submits the command; the flags activate the
        // document and suppress echoing.
        document.SendStringToExecute(commandText + " ", true, false, false);
    }
}

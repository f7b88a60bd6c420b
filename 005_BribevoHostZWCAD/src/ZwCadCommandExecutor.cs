/*
 * Queues a command string on the active ZWCAD document, adding a trailing space so the command
 * line submits it.
 */
using Bribevo.Cad.Abstractions;
using ZwSoft.ZwCAD.ApplicationServices;

namespace Bribevo.Host.ZWCAD;

public sealed class ZwCadCommandExecutor : ICadCommandExecutor
{
    public void Execute(string commandText)
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        // With no open document or blank text, nothing is sent and no error is raised.
        if (document == null || string.IsNullOrWhiteSpace(commandText))
        {
            return;
        }

        // 异步直接下发，不做 CommandStart/CommandEnd 事件同步等待。
        document.SendStringToExecute(commandText + " ", true, false, false);
    }
}

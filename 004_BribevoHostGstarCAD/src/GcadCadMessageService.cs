/*
 * Writes text to the active document's command line and returns quietly when there is no document
 * or editor.
 */
using GrxApplication = GrxCAD.ApplicationServices.Application;
using GrxDocument = GrxCAD.ApplicationServices.Document;
using Bribevo.Cad.Abstractions;

namespace Bribevo.Host.GstarCAD
{
    /// <summary>
    /// GstarCAD 下的 CAD 输出服务实现。
    /// </summary>
    public sealed class GcadCadMessageService : ICadMessageService
    {
        /// <summary>
        /// 向宿主命令行输出文本。
        /// 如果当前没有可用编辑器，就静默返回，避免业务仓依赖宿主未就绪时直接崩溃。
        /// </summary>
        public void WriteMessage(string message)
        {
            GrxDocument document = GrxApplication.DocumentManager.MdiActiveDocument;
            if (document?.Editor == null)
            {
                return;
            }

            // Each message begins on a new line; a null message writes just the newline.
            document.Editor.WriteMessage("\n" + message);
        }
    }
}

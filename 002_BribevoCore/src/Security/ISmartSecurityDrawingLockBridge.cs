/*
 * Applies a lock grant either to the current drawing or to an exported copy. Each try method
 * returns success and a message, and a separate call starts a runtime monitor.
 */
namespace Bribevo.Core.Security
{
    public interface ISmartSecurityDrawingLockBridge
    {
        bool TryApplyLockToCurrentDrawing(
            SmartSecurityDrawingLockGrant grant,
            out string message);

        bool TryExportLockedDrawingCopy(
            string sourceDrawingPath,
            string targetDrawingPath,
            SmartSecurityDrawingLockGrant grant,
            out string message);

        void EnsureRuntimeMonitor();
    }
}

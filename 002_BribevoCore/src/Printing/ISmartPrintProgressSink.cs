/*
 * Lets each print job report status text and lets the running code poll whether cancellation was
 * requested.
 */
using System.Windows.Forms;

namespace Bribevo.Core.Printing
{
    public interface ISmartPrintProgressSink
    {
        bool IsCancellationRequested { get; }

        void UpdateJobStatus(SmartPrintJob job, string status);
    }
}

/*
 * IOException carrying a StopBatch flag that makes RunQueue end the whole update queue.
 */
using System.IO;
using System.Windows.Forms;

namespace BelvoTix
{
    internal sealed class NexusException : IOException
    {
        internal readonly bool StopBatch;
        internal NexusException(string message, bool stopBatch = false) : base(message) { StopBatch = stopBatch; }
    }
}

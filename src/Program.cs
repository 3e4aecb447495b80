/*
 * Sends command-line runs to a game inspection report or an author validation run and returns
 * their exit code. With no arguments, a session-local named mutex lets only one launcher window
 * open, and the Manager form runs on the STA UI thread.
 */
using System;
using System.IO;
using System.Net.Http;
using System.IO.Compression;
using System.Threading;
using System.Security;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace BelvoTix
{
    internal sealed class ReleaseInfo
    {
        internal string Version;
        internal string Notes;
        internal DateTimeOffset PublishedAt;
        internal Uri PageUri;
        internal int Comparison;
    }
    /// <summary>
    /// Being an IOException, it is caught by IOException handlers, and it adds a Code and a Stage.
    /// </summary>
    internal sealed class RecoveryException : IOException
    {
        public string Code { get; private set; }
        public string Stage { get; private set; }
        internal RecoveryException(string code, string stage, string message, Exception inner = null)
            : base(message, inner) { Code = code; Stage = stage; }
    }
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Only an exact first argument selects inspection; any other arguments go to
            // AuthorValidation.
            if (args.Length != 0 && args[0] == "--inspect-game") return InstallReport.Run(args);
            if (args.Length != 0) return AuthorValidation.Run(args);
            using (var instance = new System.Threading.Mutex(false, "Local\\BelvoTix_Launcher_1172710"))
            {
                bool owned;
                // An abandoned mutex still grants ownership, so a launcher that exited uncleanly
                // does not block the next start.
                try { owned = instance.WaitOne(0); } catch (AbandonedMutexException) { owned = true; }
                if (!owned) { MessageBox.Show("BelvoTix Launcher is already open. Use the existing window.", "BelvoTix Launcher"); return 0; }
                try
                {
                    Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
                    // Reading Handle creates the window handle before Run starts the message loop.
                    using (var manager = new Manager()) { var handle = manager.Handle; Application.Run(manager); }
                }
                finally { instance.ReleaseMutex(); }
            }
            return 0;
        }
    }
}

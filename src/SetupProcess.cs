using System.Diagnostics;
using System.IO;

namespace BurnerUpdates {
    /// <summary>
    /// Finishes a launcher update that was staged but never applied.
    /// </summary>
    internal static class SetupProcess {
        /// <summary>
        /// A root\update folder at start means the setup step was cut off before it copied the
        /// staged release. The worker's apply-update is started without redirected pipes so it
        /// outlives this process; it waits for this launcher to exit, applies the release and
        /// starts the launcher again. Returns true when the caller must exit for that to happen.
        /// </summary>
        internal static bool TryRecover(string root) {
            if (!Directory.Exists(Path.Combine(root, "update"))) return false;
            var start = BurnerLauncher.Worker("apply-update",
                " --launcher-pid " + Process.GetCurrentProcess().Id);
            start.RedirectStandardOutput = start.RedirectStandardError = false;
            Process.Start(start).Dispose();
            return true;
        }
    }
}

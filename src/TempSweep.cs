using System;
using System.IO;

namespace HSPI_IxneTec
{
    /// <summary>
    /// Removal of the per-notification working folders under the OS temp directory.
    /// Sweeps are folder-based and folder-age-based only.
    /// </summary>
    internal static class TempSweep
    {
        internal const string Prefix = "ccpush-";

        /// <summary>Delete a folder if it still exists. Never throws.</summary>
        internal static void Remove(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return;
            // Up to six tries, 250 ms apart. Each failure sleeps, so a folder that stays locked
            // holds the caller about 1.5 seconds before it is left behind. The exists check inside
            // the loop ends quietly if the folder has already gone.
            for (int attempt = 0; attempt < 6; attempt++)
            {
                try
                {
                    if (!Directory.Exists(dir)) return;
                    Directory.Delete(dir, recursive: true);
                    return;
                }
                catch
                {
                    // Most likely a file still held open; give it a moment and try again.
                    System.Threading.Thread.Sleep(250);
                }
            }
        }

        /// <summary>
        /// Remove notification folders left behind by an earlier run: a crash, a plugin reload, a forced shutdown.
        /// Anything younger than ten minutes is left alone, so a folder another thread has only
        /// just created - or is still reading - is never taken out from under it.
        /// </summary>
        internal static int SweepOld()
        {
            int removed = 0;
            try
            {
                string root = Path.GetTempPath();
                // Only folders whose names start with Prefix are touched.
                foreach (string dir in Directory.GetDirectories(root, Prefix + "*"))
                {
                    try
                    {
                        // Both sides are in UTC. Folders under ten minutes old are skipped, and
                        // unlike Remove there is no retry.
                        if (DateTime.UtcNow - Directory.GetCreationTimeUtc(dir) < TimeSpan.FromMinutes(10))
                            continue;

                        Directory.Delete(dir, recursive: true);
                        removed++;
                    }
                    catch { /* in use, or already gone - the next sweep will try again */ }
                }
            }
            catch { }
            // This is the count actually deleted; an unreadable temp directory gives 0.
            return removed;
        }
    }
}

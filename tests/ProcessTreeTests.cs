using System.Diagnostics;
using System.IO;
using Xunit;

namespace HSPI_IxneTec
{
    // What keeps capture browsers from outliving their captures.
    public class ProcessTreeTests
    {
        // The shell stays (it does not exec its last command), so its command line keeps the name.
        private static Process Start(string script, string name)
        {
            return Process.Start(new ProcessStartInfo("/bin/sh", "-c \"" + script + "\" " + name) { UseShellExecute = false, RedirectStandardOutput = true });
        }

        // Gone, or a zombie nobody has reaped yet.
        private static bool Ended(int pid)
        {
            return World.Eventually(delegate
            {
                try
                {
                    string stat = File.ReadAllText("/proc/" + pid + "/stat");
                    return stat.Substring(stat.LastIndexOf(')') + 2, 1) == "Z";
                }
                catch { return true; }
            }, 5);
        }

        private static bool Shows(Process p, string part)
        {
            try { return File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains(part); }
            catch { return false; }
        }

        [Fact]
        public void TheTreeIsKilledAndOnlyUnheldOrphansAreSwept()
        {
            Process parent = Start("sleep 61 & echo $!; wait", "tree");
            int child = int.Parse(parent.StandardOutput.ReadLine());
            ProcessTree.KillTree(parent);
            Assert.True(Ended(parent.Id));
            Assert.True(Ended(child));

            string held = Path.Combine(Path.GetTempPath(), "ccpush-cdp-held0000");
            ProcessTree.Hold(held);
            Process kept = Start("sleep 62; true", "--user-data-dir=" + held);
            Process orphan = Start("sleep 63; true", "--user-data-dir=" + Path.Combine(Path.GetTempPath(), "ccpush-cdp-orphan000"));
            try
            {
                // Until the shell has started, its command line is still the test's own.
                Assert.True(World.Eventually(() => Shows(kept, held) && Shows(orphan, "ccpush-cdp-orphan000"), 5));
                ProcessTree.SweepOrphans();
                Assert.True(Ended(orphan.Id));
                Assert.False(kept.HasExited);
            }
            finally
            {
                ProcessTree.Release(held);
                ProcessTree.KillTree(kept);
            }
        }
    }
}

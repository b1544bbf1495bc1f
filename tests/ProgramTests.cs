namespace UninstallPreviousVersion.Tests
{
    using System;
    using System.IO;
    using Xunit;

    public class ProgramTests
    {
        [Fact]
        public void NoArgumentPrintsUsage()
        {
            // No PreviousVersion call, so the store starts empty; no option means usage and exit
            // 1.
            ExeRun run = new ExeRun().Exe(String.Empty);

            Assert.Equal(1, run.ExitCode);
            Assert.Contains("Usage: UninstallPreviousVersion.exe /cleanall", run.Output);
        }

        [Fact]
        public void CleanProdKeyPrintsItsNotice()
        {
            ExeRun run = new ExeRun().Exe("/cleanprodkey");

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("you can't just test this now", run.Output);
        }

        [Fact]
        public void UnknownOptionSkipsEveryStep()
        {
            // An unknown option is not rejected: exit 0 with every step skipped.
            ExeRun run = new ExeRun().Exe("/x");

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("Skipping 'cleanFirstDidCOMInProc'", run.Output);
            Assert.Contains("Skipping 'cleanExcelAutoAddin'", run.Output);
            Assert.Contains("Skipping ProductUninstall step", run.Output);
        }

        [Fact]
        public void RunWritesDesktopLog()
        {
            ExeRun run = new ExeRun().Exe("/x");

            // HOME is the run's folder, so the log lands in its Desktop subfolder.
            String log = File.ReadAllText(Path.Combine(run.Dir, "Desktop", "UninstallPreviousVersion.log"));
            Assert.Contains(" --- Exiting Main ---", log);
        }
    }
}

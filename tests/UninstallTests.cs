namespace UninstallPreviousVersion.Tests
{
    using System.IO;
    using Xunit;

    public class UninstallTests
    {
        private const string _CProductKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{B8FE8C00-584E-4E62-8F6F-F11A3B245254}";

        [Fact]
        public void CleanAllRemovesThePreviousVersion()
        {
            // Under /cleanall the class, add-in and product keys are all expected gone.
            ExeRun run = new ExeRun().PreviousVersion().Exe("/cleanall");

            Assert.Equal(0, run.ExitCode);
            // Messages must match the exe's output verbatim, leading space included.
            Assert.Contains(" The given clsId is unreg'd from COMIn-Proc, successfully. Yaay!!!", run.Output);
            Assert.Contains("Found the product to uninstall and was successfful == TRUE", run.Output);
            Assert.Contains(" -- Exiting this entire program!!", run.Output);
            Assert.False(Directory.Exists(run.Key(@"Software\Classes\CLSID\{FBB2D279-B30A-4E0F-86CA-0F90814B4D99}")));
            Assert.False(Directory.Exists(run.Key(@"SOFTWARE\Microsoft\Office\16.0\AutomationAddins\PreviousVersion\{15C304F8-1BD6-45AB-9EBE-8CECAAF7D752}")));
            Assert.False(Directory.Exists(run.Key(_CProductKey)));
        }

        [Fact]
        public void MissingProductIsReported()
        {
            ExeRun run = new ExeRun().PreviousVersion();
            // Non-recursive: throws unless the product key folder is empty.
            Directory.Delete(run.Key(_CProductKey));
            run.Exe("/cleanall");

            // A missing product is only reported; the exit code stays 0, unlike the class and
            // add-in steps.
            Assert.Equal(0, run.ExitCode);
            Assert.Contains("Product was not found in this system, hence can't finish uninstallation for it!!", run.Output);
        }
    }
}

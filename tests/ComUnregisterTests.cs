namespace UninstallPreviousVersion.Tests
{
    using System.IO;
    using Xunit;

    public class ComUnregisterTests
    {
        private const string _CClassKey = @"Software\Classes\CLSID\{FBB2D279-B30A-4E0F-86CA-0F90814B4D99}";

        [Fact]
        public void UnregisteredClassExits100()
        {
            ExeRun run = new ExeRun().PreviousVersion();
            // Recursive delete of the class key; the COM step is then expected to exit with 100.
            Directory.Delete(run.Key(_CClassKey), true);

            Assert.Equal(100, run.Exe("/cleanall").ExitCode);
        }

        [Fact]
        public void MissingCodeBaseFileExits110()
        {
            ExeRun run = new ExeRun().PreviousVersion();
            // The class's assembly file is expected in the registry folder; without it the exit
            // code is 110.
            File.Delete(Path.Combine(run.Registry, "PreviousAddin.dll"));
            run.Exe("/cleanall");

            Assert.Equal(110, run.ExitCode);
            Assert.Contains("Couldn't get assembly for given clsId", run.Output);
        }
    }
}

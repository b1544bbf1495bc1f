namespace UninstallPreviousVersion.Tests
{
    using System;
    using System.IO;
    using Xunit;

    public class AutomationAddinTests
    {
        /// <summary>
        /// {0} takes the Office version; doubled braces give literal braces in String.Format.
        /// </summary>
        private const string _CAddinKey = @"SOFTWARE\Microsoft\Office\{0}\AutomationAddins\PreviousVersion\{{15C304F8-1BD6-45AB-9EBE-8CECAAF7D752}}";

        [Fact]
        public void CleanAllDeletesOnlyTheAddinKey()
        {
            // Option without the slash; the asserts below expect only the add-in key to go, while
            // the class and product keys stay.
            ExeRun run = new ExeRun().PreviousVersion().Exe("cleanall");

            Assert.Equal(0, run.ExitCode);
            Assert.Contains(" Clean up of AutomationAddins for { '16.0' - addin } successful.", run.Output);
            Assert.False(Directory.Exists(run.Key(String.Format(_CAddinKey, "16.0"))));
            Assert.True(Directory.Exists(run.Key(@"Software\Classes\CLSID\{FBB2D279-B30A-4E0F-86CA-0F90814B4D99}")));
            Assert.True(Directory.Exists(run.Key(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{B8FE8C00-584E-4E62-8F6F-F11A3B245254}")));
        }

        [Fact]
        public void MissingAddinKeyExits150()
        {
            ExeRun run = new ExeRun().PreviousVersion();
            // Non-recursive delete: it throws unless the key folder is empty, and the
            // AutomationAddins key itself stays.
            Directory.Delete(run.Key(String.Format(_CAddinKey, "16.0")));
            run.Exe("cleanall");

            Assert.Equal(150, run.ExitCode);
            Assert.Contains("'{15C304F8-1BD6-45AB-9EBE-8CECAAF7D752}' Auto-addin was not found under Excel Version: '16.0'", run.Output);
        }

        [Fact]
        public void MissingAutomationAddinsKeyExits150()
        {
            ExeRun run = new ExeRun().PreviousVersion();
            // Recursive: drops the whole AutomationAddins tree, which gives a different message
            // from a missing add-in key but the same exit code.
            Directory.Delete(run.Key(@"SOFTWARE\Microsoft\Office\16.0\AutomationAddins"), true);
            run.Exe("cleanall");

            Assert.Equal(150, run.ExitCode);
            Assert.Contains("Unable to open AutomationAddins key of current Excel Ver", run.Output);
        }

        [Fact]
        public void AddinUnderEitherOfTwoSubkeysIsDeleted()
        {
            // The add-in stands under each of the two subkeys in turn, so that in one of the runs it
            // is under the one that the registry lists second.
            foreach (String holder in new String[] { "PreviousVersion", "Other" })
            {
                ExeRun run = new ExeRun().PreviousVersion();
                String addinKey = run.Key(String.Format(_CAddinKey, "16.0").Replace("PreviousVersion", holder));
                // A second subkey beside PreviousVersion, so the exe has two to search.
                Directory.CreateDirectory(run.Key(@"SOFTWARE\Microsoft\Office\16.0\AutomationAddins\Other"));
                if (holder != "PreviousVersion")
                {
                    Directory.Move(run.Key(String.Format(_CAddinKey, "16.0")), addinKey);
                }

                run.Exe("cleanall");

                Assert.Equal(0, run.ExitCode);
                Assert.False(Directory.Exists(addinKey));
            }
        }

        [Fact]
        public void OfficeVersionWithoutExcelIsNotCleaned()
        {
            ExeRun run = new ExeRun().PreviousVersion();
            // Only the add-in key exists under 15.0, and it is expected to survive.
            Directory.CreateDirectory(run.Key(String.Format(_CAddinKey, "15.0")));
            run.Exe("cleanall");

            Assert.Equal(0, run.ExitCode);
            Assert.True(Directory.Exists(run.Key(String.Format(_CAddinKey, "15.0"))));
        }
    }
}

namespace UninstallPreviousVersion.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;

    /// <summary>
    /// Runs the built exe under Mono as users do, with its own registry store, home and temp
    /// folders and the repo's stubs/ first on PATH.
    /// </summary>
    public class ExeRun
    {
        private static readonly String _Stubs = FindStubs(AppDomain.CurrentDomain.BaseDirectory);

        /// <summary>
        /// Fresh folder per instance so runs never share a store; it is not removed afterwards.
        /// </summary>
        public readonly String Dir = Path.Combine(Path.GetTempPath(), "upv-" + Guid.NewGuid().ToString("N"));

        public int ExitCode;

        public String Output;

        public String Registry
        {
            get { return Path.Combine(this.Dir, "registry"); }
        }

        /// <summary>
        /// Folder of a key in the store, e.g. Key(@"Software\Classes\CLSID").
        /// </summary>
        public String Key(String path)
        {
            // Key names are lower-cased and use '/', so "SOFTWARE" and "Software" reach the same
            // folder.
            return Path.Combine(this.Registry, "LocalMachine", path.ToLower().Replace('\\', '/'));
        }

        public ExeRun PreviousVersion()
        {
            return this.Start(Path.Combine(_Stubs, "previous-version"), String.Empty);
        }

        public ExeRun Exe(String option)
        {
            return this.Start("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UninstallPreviousVersion.exe") + "\" " + option);
        }

        private ExeRun Start(String file, String args)
        {
            Directory.CreateDirectory(Path.Combine(this.Dir, "tmp"));
            ProcessStartInfo psi = new ProcessStartInfo(file, args);
            psi.UseShellExecute = false;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            psi.EnvironmentVariables["PATH"] = _Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = this.Registry;
            psi.EnvironmentVariables["HOME"] = this.Dir;
            psi.EnvironmentVariables["TMPDIR"] = Path.Combine(this.Dir, "tmp");

            using (Process proc = Process.Start(psi))
            {
                // Input is closed at once, so any read for input gets end of file instead of
                // waiting.
                proc.StandardInput.Close();
                // Output is read to the end before WaitForExit so a full pipe can't block the
                // child. Stderr is not captured.
                this.Output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                this.ExitCode = proc.ExitCode;
            }

            return this;
        }

        private static String FindStubs(String dir)
        {
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
            {
                // TrimEnd drops the trailing '/' of BaseDirectory; otherwise GetDirectoryName
                // would return the same folder.
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }

            return Path.Combine(dir, "stubs");
        }
    }
}

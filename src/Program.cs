/*
 * Entry point that runs up to three clean-up steps chosen by the first argument, in fixed order:
 * unregister a COM-visible assembly found through its class id, remove an add-in entry from every
 * installed Excel version's AutomationAddins key, then uninstall a product through the embedded
 * uninstaller. The steps share one error string passed by ref. Each failure prints a message and
 * returns with its own exit code (100, 110, 120, 150, 20 or 30), while reaching the end sets 0.
 * Progress goes to the console and, through Db.Log, to a desktop log file.
 */
namespace UninstallPreviousVersion
{
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;

    class Program
    {
        /// <summary>
        /// Returns with exit code 1 before any other work when no argument is given.
        /// </summary>
        static void Main(String[] args)
        {
            WriteDesktopMsg("Time: " + DateTime.Now + ", File: " + Path.GetFileName(Assembly.GetExecutingAssembly().CodeBase));

            if ((args == null) || (args.Length < 1))
            {
                WriteDesktopMsg("Args are null or len is less than 1, exiting Main");

                System.Console.WriteLine("Usage: UninstallPreviousVersion.exe /cleanall");
                Environment.ExitCode = 1;

                return;
            }

            WriteDesktopMsg(" -- Retrieved 1st arg. is: " + args[0]);

            // all unhanded exceptions will be handled here
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            System.Console.WriteLine(String.Format("Uninstall Previous/Earlier Excel Vsto Setup Installs, Option: '{0}'", args[0]));

            bool cleanFirstDidCOMInProc = false;
            bool cleanExcelAutoAddin = false;
            bool doUninstall = false;

            String error = String.Empty;

            bool? is32Bit = null;
            String clsIdToUnreg = String.Empty;

            string productKeyToCleanUpFrmAutomationAddin = "";
            string productKeyToUninstallUsingMsi = "";

            // Arguments are compared ordinal and case-sensitive: "/cleanall" enables all three
            // steps, "cleanall" without the slash only the AutomationAddins step, "/cleanprodkey"
            // exits at once with 0, and any other value leaves every flag false so all steps are
            // skipped and the run ends with 0.
            if (String.Compare(args[0], "/cleanall", StringComparison.Ordinal) == 0)
            {
                cleanFirstDidCOMInProc = true;
                cleanExcelAutoAddin = true;
                doUninstall = true;
                
                clsIdToUnreg = "{FBB2D279-B30A-4E0F-86CA-0F90814B4D99}";
                // On a 64-bit OS, true makes GetCodeBase read the 32-bit registry view.
                is32Bit = true;
                productKeyToCleanUpFrmAutomationAddin = "{15C304F8-1BD6-45AB-9EBE-8CECAAF7D752}";
                productKeyToUninstallUsingMsi = "{B8FE8C00-584E-4E62-8F6F-F11A3B245254}";
            }
            else if (String.Compare(args[0], "cleanall", StringComparison.Ordinal) == 0)
            {
                cleanFirstDidCOMInProc = false;
                cleanExcelAutoAddin = true;
                doUninstall = false;

                clsIdToUnreg = "{FBB2D279-B30A-4E0F-86CA-0F90814B4D99}";
                is32Bit = true;
                productKeyToCleanUpFrmAutomationAddin = "{15C304F8-1BD6-45AB-9EBE-8CECAAF7D752}";
                productKeyToUninstallUsingMsi = "{B8FE8C00-584E-4E62-8F6F-F11A3B245254}";
            }
            else if (String.Compare(args[0], "/cleanprodkey", StringComparison.Ordinal) == 0)
            {
                System.Console.WriteLine("!!!!!!! you can't just test this now found no way to get what is actually registered!!!!!");
               
                Environment.ExitCode = 0;
                
                return;
            }

            // Any failure in this step ends the whole run, so the later steps never run after exit
            // codes 100, 110 or 120.
            if (cleanFirstDidCOMInProc)
            {
                string codeBase = String.Empty;
                RegInstallUtil ri = new RegInstallUtil();
                Assembly assem = null;

                if (String.IsNullOrWhiteSpace(clsIdToUnreg))
                {
                    System.Console.WriteLine("No clsid provided to lookup registered codeBase");
                }
                else
                {
                    // GetCodeBase throws ArgumentException for an empty class id; the whitespace
                    // check above keeps that case from reaching it.
                    codeBase = ri.GetCodeBase(clsIdToUnreg, is32Bit, ref error);

                    if (String.IsNullOrWhiteSpace(codeBase))
                    {
                        System.Console.WriteLine("Couldn't get registered codebase for given clsid. Error: " + error);
                        Environment.ExitCode = 100;
                        return;
                    }
                    else
                    {
                        // Passing false selects Assembly.LoadFrom, so codeBase is used as a file
                        // location rather than as a GAC name.
                        assem = ri.GetAssembly(false, codeBase, ref error);

                        if (assem == null)
                        {
                            System.Console.WriteLine(String.Format("Couldn't get assembly for given clsId. Error: {0}", error));
                            Environment.ExitCode = 110;
                            return;
                        }

                        // Second unreg the type
                        if (!ri.RunUnRegasm(assem, ref error))
                        {
                            System.Console.WriteLine(String.Format("Couldn't unreg the given clsId. Error : {0}", error));
                            Environment.ExitCode = 120;
                            return;
                        }

                        System.Console.WriteLine(" The given clsId is unreg'd from COMIn-Proc, successfully. Yaay!!!");
                    }
                }
            }
            else
            {
                System.Console.WriteLine("Skipping 'cleanFirstDidCOMInProc'");
            }

            // delete a bunch of registry keys

            if (cleanExcelAutoAddin)
            {
                if (String.IsNullOrWhiteSpace(productKeyToCleanUpFrmAutomationAddin))
                {
                    System.Console.WriteLine("First initialize 'productKeyToUninstallUsingMsi', as it will be used to clean the registry");
                }
                else
                {
                    ExcelAddinCleanUtil eaClean = new ExcelAddinCleanUtil();

                    // gets the automation keys listed in current version of Excel
                    List<String> versList = eaClean.GetExcelVersionsInstalled(RegistryView.Default);

                    // null means no Office version key with Excel\InstalledVersions was found;
                    // this is printed but not treated as an error.
                    if (versList == null)
                    {
                        System.Console.WriteLine("Didn't get any Excel version to clean");
                    }
                    else
                    {
                        // The first version that fails stops the loop with exit code 150 and
                        // leaves later versions untouched; a version lacking the add-in also
                        // counts as a failure because RemoveAutomationAddin returns false for it.
                        foreach (string xlVer in versList)
                        {
                            if (eaClean.RemoveAutomationAddin(xlVer, productKeyToCleanUpFrmAutomationAddin, ref error))
                            {
                                System.Console.WriteLine(String.Format(" Clean up of AutomationAddins for {{ '{0}' - addin }} successful.", xlVer));
                            }
                            else
                            {
                                System.Console.WriteLine(String.Format("Removing 'AutomationAddins/{0}' has got an error: {1}", xlVer, error));
                                Environment.ExitCode = 150;
                                return;
                            }
                        }
                    }

                    System.Console.WriteLine("Exiting out while removing 'AutomationAddins'");
                }
            }
            else
            {
                System.Console.WriteLine("Skipping 'cleanExcelAutoAddin'");
            }

            if (doUninstall)
            {
                // Braces are added only where missing, e.g. "ABC" becomes "{ABC}" and "{ABC}"
                // stays as it is.
                productKeyToUninstallUsingMsi = productKeyToUninstallUsingMsi.Trim();

                string prodKey = productKeyToUninstallUsingMsi;

                if (! prodKey.StartsWith("{"))
                {
                    prodKey = "{" + prodKey;
                }
                if (!prodKey.EndsWith("}"))
                {
                    prodKey = prodKey + "}";

                }

                System.Console.WriteLine(String.Format("The 'productKeyToUninstallUsingMsi': '{0}' reset to: '{1}'. Starting with MsiWrapper now", productKeyToUninstallUsingMsi, prodKey));

                // Run WIX UNINSTALLER EXE
                MsiWrapper msiWrap = new MsiWrapper();
                // DeployAssembly must succeed before UninstallGivenProduct, which needs the loaded
                // assembly.
                if (!msiWrap.DeployAssembly())
                {
                    System.Console.WriteLine("Encountered errors in 'DeployAssembly' step, Error: " + msiWrap.ErrorMsg);
                    Environment.ExitCode = 20;
                    return;
                }

                // get it to uninstall the given product
                bool ret = msiWrap.UninstallGivenProduct(prodKey);

                // false here means the uninstaller type or a reflection step failed; a product
                // that was merely not found still returns true.
                if (!ret)
                {
                    Environment.ExitCode = 30;
                    return;
                }

                // Only ProductFound is reported; ProductUninstalled, the bool returned by the
                // uninstaller itself, is not consulted.
                if (msiWrap.ProductFound)
                {
                    System.Console.WriteLine("Found the product to uninstall and was successfful == TRUE");
                }
                else
                {
                    System.Console.WriteLine("Product was not found in this system, hence can't finish uninstallation for it!!");
                }
            }
            else
            {
                System.Console.WriteLine("Skipping ProductUninstall step");
            }

            System.Console.WriteLine(" -- Exiting this entire program!!");
            
            Environment.ExitCode = 0;

            WriteDesktopMsg(" --- Exiting Main ---");

            PauseIfDb();
        }

        /// <summary>
        /// Only logs the exception text; it neither stops termination nor sets an exit code. It is
        /// registered after the argument check, so the earliest lines of Main are not covered.
        /// </summary>
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            WriteDesktopMsg("Unhandled exception: " + e.ExceptionObject);
        }

        public static void WriteDesktopMsg(String msg)
        {
            UninstallPreviousVersion.Db.Log(msg);
        }

        /// <summary>
        /// Conditional("DEBUG") removes calls to this method from builds without DEBUG defined, so
        /// those runs never wait for input.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private static void PauseIfDb()
        {
            System.Console.WriteLine("Press ENTER to end- DEBUGER SECTION; will be automatically on production");
            System.Console.Read();
        }
    }
}

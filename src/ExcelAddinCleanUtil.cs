/*
 * Finds the Office versions under HKLM that have Excel installed and deletes one named add-in
 * subkey from a version's AutomationAddins key. GetExcelVersionsInstalled yields version key names
 * such as "16.0", which the caller then passes one by one as xlVer to RemoveAutomationAddin. The
 * two methods share no state, only the SOFTWARE\Microsoft\Office key layout. RemoveAutomationAddin
 * reports failure as a false result plus text in its ref error argument.
 */
namespace UninstallPreviousVersion
{
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class ExcelAddinCleanUtil
    {
        /// <summary>
        /// Name of the per-version subkey under SOFTWARE\Microsoft\Office\&lt;version&gt; that
        /// holds the automation add-in entries; RemoveAutomationAddin appends it to the version
        /// path.
        /// </summary>
        private readonly String _CAutomationAddinKeyBaseName = "AutomationAddins";

        /// <summary>
        /// Returns null, not an empty list, when the Office key is missing or no subkey qualifies,
        /// so callers must test for null. The view argument picks which registry view is searched.
        /// </summary>
        public List<String> GetExcelVersionsInstalled(RegistryView view)
        {
            List<String> res = null;
            String officeKeyPath = "SOFTWARE\\Microsoft\\Office";
            const string excelkeybase = "Excel\\InstalledVersions";

            RegistryKey lmKey = RegistryKey.OpenBaseKey(
                 RegistryHive.LocalMachine, view);
            RegistryKey officeKey = lmKey.OpenSubKey(officeKeyPath);

            if (officeKey == null)
            {
                return res;
            }

            string[] subKeyNames = officeKey.GetSubKeyNames();

            if (subKeyNames != null)
            {
                foreach (string curKeyName in subKeyNames)
                {
                    // IsMatch is unanchored, so any name containing at least one digit or dot
                    // passes, e.g. "16.0" but also "Office15Tools"; the Excel\InstalledVersions
                    // check below does the real filtering.
                    Boolean isRequired = System.Text.RegularExpressions.Regex.IsMatch(curKeyName, "\\s*[\\d\\.]+\\s*");

                    if (isRequired)
                    {
                        RegistryKey verKey = officeKey.OpenSubKey(curKeyName);
                        if (verKey != null)
                        {
                            // A version counts only if it has an Excel\InstalledVersions subkey;
                            // the name is added exactly as read, without trimming.
                            if (verKey.OpenSubKey(excelkeybase) != null)
                            {
                                if (res == null)
                                {
                                    res = new List<string>();
                                }

                                res.Add(curKeyName);
                            }
                        }
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Deletes the subkey named addinName, compared ignoring case, from one version subkey
        /// under the xlVer AutomationAddins key. Returns true only when the name was found and its
        /// delete did not throw; otherwise it returns false with a reason in error.
        /// </summary>
        public Boolean RemoveAutomationAddin(String xlVer, String addinName, ref String error)
        {
            Boolean res = false;
            RegistryView bitsToUse = RegistryView.Default;

            // On a 64-bit OS the 64-bit view is used whatever the process bitness, so this can
            // read a different view than GetExcelVersionsInstalled called with
            // RegistryView.Default.
            if (Environment.Is64BitOperatingSystem)
            {
                bitsToUse = RegistryView.Registry64;
            }

            String automationAddinsKeyPath = "SOFTWARE\\Microsoft\\Office\\" + xlVer + "\\" + this._CAutomationAddinKeyBaseName;

            RegistryKey lmKey = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine, bitsToUse);

            if (lmKey == null)
            {
                error = "Unable to open LM Registry";
                return res;
            }

            // Opened writable because the chosen version subkey is opened writable from it and the
            // matching add-in subtree is deleted beneath it.
            RegistryKey automationAddInKey = lmKey.OpenSubKey(automationAddinsKeyPath, true);

            if (automationAddInKey == null)
            {
                error = "Unable to open AutomationAddins key of current Excel Ver";
                return res;
            }

            String[] verSubKeys = automationAddInKey.GetSubKeyNames();

            if ((verSubKeys == null) || (verSubKeys.Length <= 0))
            {
                error = "No ver subkeys found of current Excel Ver";
                return res;
            }

            // The first subkey that holds the add-in is searched, else the first subkey; opened
            // writable, since the match is deleted from it.
            String verSubKeyName = verSubKeys.FirstOrDefault(n => automationAddInKey.OpenSubKey(n + "\\" + addinName) != null) ?? verSubKeys[0];
            RegistryKey verSubKey = automationAddInKey.OpenSubKey(verSubKeyName, true);

            // Only the direct children of the chosen version subkey are compared; a match is
            // removed with DeleteSubKeyTree, which takes all its nested keys and values with it.
            String[] automationAddinSubKeys = verSubKey.GetSubKeyNames();

            Boolean foundAutoAddin = false;

            if (automationAddinSubKeys != null)
            {
                string curKeyName = null;

                try
                {
                    for (int i = 0; i < automationAddinSubKeys.Length; i++)
                    {
                        curKeyName = automationAddinSubKeys[i];

                        if (String.Compare(curKeyName, addinName, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            foundAutoAddin = true;
                            verSubKey.DeleteSubKeyTree(curKeyName);

                            break;
                        }
                    }

                    // Reaching here means nothing threw; res is still reset to false below when no
                    // name matched.
                    res = true;
                }
                catch (Exception ex)
                {
                    error = String.Format("Error while deleting keyname: {0}. Error: {1}", (curKeyName ?? String.Empty), ex.Message);
                    res = false;
                }
            }

            // A delete that threw has found the add-in, so its error text is kept.
            if (!foundAutoAddin)
            {
                error = String.Format("'{0}' Auto-addin was not found under Excel Version: '{1}'", addinName, xlVer);
                res = false;
            }

            lmKey.Close();

            return res;
        }
    }
}

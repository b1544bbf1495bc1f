/*
 * Looks up the registered location of a COM-visible .NET class by its class id, loads that
 * assembly and removes its COM registration. GetCodeBase returns the CODEBASE value under
 * CLSID\<id>\InProcServer32, GetAssembly loads the file it names, and RunUnRegasm passes the
 * loaded assembly to RegistrationServices; the caller chains them in that order. Errors come back
 * through a ref string alongside an empty, null or false result, and GetCodeBase throws
 * ArgumentException for an empty class id.
 */
namespace UninstallPreviousVersion
{
    using Microsoft.Win32;
    using System;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Class used to Register or UnRegister a given COM visible assembly-dll
    /// </summary>
    public class RegInstallUtil
    {
        /// <summary>
        /// Returns the CODEBASE value, or String.Empty with a reason in error. The class id is
        /// normalized by FormatClassId, so "{ABC}" and "abc" find the same key.
        /// </summary>
        public String GetCodeBase(string classId, bool? is32Bit, ref String error)
        {
            error = String.Empty;
            String clsId2Use = FormatClassId(classId);

            const string codebase = @"CODEBASE";
            const string clsidkeybase = "CLSID";

            RegistryView bitsToUse = RegistryView.Default;

            // is32Bit matters only on a 64-bit OS: true picks the 32-bit view and false the 64-bit
            // view, while null, or any value on a 32-bit OS, keeps the Default view and triggers
            // the HKLM/HKCU probe below.
            if (Environment.Is64BitOperatingSystem && is32Bit.HasValue && is32Bit.Value)
            {
                bitsToUse = RegistryView.Registry32;
            }
            else if (Environment.Is64BitOperatingSystem && is32Bit.HasValue && !is32Bit.Value)
            {
                bitsToUse = RegistryView.Registry64;
            }

            // Every branch uses the same Software\Classes\CLSID path; only the hive and view
            // differ, so the fallback lookup opens the same path a second time.
            string classesPath = @"Software\Classes\CLSID";
            string fallbackClassesPath = null;
            string codebaseStr = null;

            // 32 bit
            // HKLM\Software\Wow6432Node\Classes\CLSID\<<Class Id>>\
            // HKCU\Software\Wow6432Node\Classes\CLSID\<<Class Id>>\
            RegistryHive hive = RegistryHive.LocalMachine;

            if (bitsToUse == RegistryView.Registry32)
            {
                hive = RegistryHive.LocalMachine;

                fallbackClassesPath = @"Software\Classes\CLSID";
                codebaseStr = codebase;
            }
            else if (bitsToUse == RegistryView.Registry64)
            {
                hive = RegistryHive.LocalMachine;

                // HKLM\Software\Classes\CLSID\<<Class Id>>\
                // HKCU\Software\Classes\CLSID\<<Class Id>>\
                classesPath = @"Software\Classes\CLSID";

                fallbackClassesPath = @"Software\Classes\CLSID";
                codebaseStr = codebase;
            }
            else
            {
                // With the Default view the hive is chosen by probing: HKLM is used when its CLSID
                // key lists the id, otherwise HKCU.
                RegistryKey testLMKey = RegistryKey.OpenBaseKey(
                        RegistryHive.LocalMachine, RegistryView.Default);

                // Default is set to local machine, check to see if 'HKLM/clsid/<<clsId>>' is found
                RegistryKey testLMClsId = testLMKey.OpenSubKey("Software\\Classes\\" + clsidkeybase);
                String[] testLMSubKeyNames = testLMClsId.GetSubKeyNames();
                
                // clsId2Use has its braces removed and is lower case, so the stored names are
                // compared without their braces and ignoring case.
                if ((testLMSubKeyNames != null) && testLMSubKeyNames.Any(n => String.Compare(n.Trim('{', '}'), clsId2Use, StringComparison.OrdinalIgnoreCase) == 0))
                {
                    // we have match with LM
                    hive = RegistryHive.LocalMachine;

                    // we are going with LM
                    classesPath = @"Software\Classes\CLSID";
                    fallbackClassesPath = @"Software\Classes\CLSID";

                    codebaseStr = codebase;
                }
                else
                {
                    // LM not found, go with CU
                    hive = RegistryHive.CurrentUser;

                    classesPath = @"Software\Classes\CLSID";
                    fallbackClassesPath = @"Software\Classes\CLSID";

                    // Default Code Base Str
                    codebaseStr = codebase;
                }
            }

            // The explicit 32- and 64-bit views always read HKLM; only the Default-view probe can
            // switch to HKCU.
            RegistryKey hiveKey = RegistryKey.OpenBaseKey(
                    hive, bitsToUse);

            RegistryKey classesKey = hiveKey.OpenSubKey(classesPath);

            if (classesKey == null)
            {
                classesKey = hiveKey.OpenSubKey(fallbackClassesPath);
            }

            String codeBase = String.Empty;

            // This check comes after the registry keys are opened, so a null or empty id still
            // touches the registry before ArgumentException is thrown.
            if (!String.IsNullOrWhiteSpace(clsId2Use))
            {
                String keyName = clsId2Use;

                String[] classSubKeys = classesKey.GetSubKeyNames();

                Boolean foundMatchingKey = false;

                if (classSubKeys != null)
                {
                    string curKeyName = null;

                    for (int i = 0; i < classSubKeys.Length; i++)
                    {
                        curKeyName = classSubKeys[i];

                        // keyName is brace-less too, so the stored name is compared without its braces.
                        if (String.Compare(curKeyName.Trim('{', '}'), keyName, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            // The stored name, with its braces and original case, replaces keyName
                            // so that OpenSubKey gets the real subkey name.
                            keyName = curKeyName;
                            foundMatchingKey = true;

                            break;
                        }
                    }
                }

                if (foundMatchingKey)
                {
                    RegistryKey foundKey = classesKey.OpenSubKey(keyName);

                    String[] curKeyNames = foundKey.GetSubKeyNames();

                    String innerKeyName = "InProcServer32";

                    Boolean foundInProcServer32 = false;

                    if (curKeyNames != null)
                    {
                        // we have end of the line - both InProcServer32 and CodeBase will be under that
                        foreach (string curKeyName2 in curKeyNames)
                        {
                            // InProcServer32 is matched ignoring case and its stored spelling is
                            // reused for OpenSubKey.
                            if (String.Compare(innerKeyName, curKeyName2, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                foundInProcServer32 = true;
                                innerKeyName = curKeyName2;
                                break;
                            }
                        }
                    }

                    if (foundInProcServer32)
                    {
                        RegistryKey foundInProcKey = foundKey.OpenSubKey(innerKeyName);

                        String[] valueNames = foundInProcKey.GetValueNames();

                        if (valueNames != null)
                        {
                            String codebaseKeyName = @"CODEBASE";

                            Boolean foundCodeBase = false;

                            if (valueNames != null)
                            {
                                foreach (string curValueName in valueNames)
                                {
                                    // codebaseStr is "CODEBASE" in every branch; the value name is
                                    // matched ignoring case and its stored spelling is used to
                                    // read it.
                                    if (String.Compare(codebaseStr, curValueName, StringComparison.OrdinalIgnoreCase) == 0)
                                    {
                                        codebaseKeyName = curValueName;
                                        foundCodeBase = true;
                                        break;
                                    }
                                }
                            }

                            if (foundCodeBase)
                            {
                                // GetValue returns the raw registry object; ToString turns it into
                                // the returned text.
                                codeBase = foundInProcKey.GetValue(codebaseKeyName).ToString();
                            }
                            else
                            {
                                error = "CodeBase not found in given ClassId path";
                            }
                        }
                        else
                        {
                            error = "Couldn't find subkeys for givendClasses InprocServer32";
                        }
                    }
                    else
                    {
                        error = "InprocServer32 was not found under given Classes path";
                    }
                }
                else
                {
                    error = "Given ClassId was not found under HKLM/HKCU Hive lookin";
                }
            }
            else
            {
                throw new ArgumentException("Please pass in the registered ClassId (Guid) that identifies the assembly", "classId");
            }

            return codeBase;
        }

        /// <summary>
        /// readFromGac true treats assemPath as an assembly name for LoadWithPartialName; false
        /// loads the file at that location with LoadFrom. A load failure is caught and yields null
        /// with the message in error.
        /// </summary>
        public Assembly GetAssembly(Boolean readFromGac, String assemPath, ref String error)
        {
            Assembly assem = null;
            error = String.Empty;

            try
            {
                assem = readFromGac ? Assembly.LoadWithPartialName(assemPath) : Assembly.LoadFrom(assemPath);
            }
            catch (Exception ex)
            {
                error = String.Format("Unable to load the given file '{0}'. Error: {1}", assemPath, ex.Message);
            }

            return assem;
        }

        /// <summary>
        /// UnregisterAssembly removes the COM registry entries for the assembly's types, and its
        /// bool is returned as is, so false with an empty error means the call completed without
        /// throwing but reported no types unregistered.
        /// </summary>
        public Boolean RunUnRegasm(Assembly assemToUnreg, ref String error)
        {
            bool res = false;
            error = String.Empty;

            try
            {
                RegistrationServices regSvr = new RegistrationServices();

                // since our main usage is to find the stuff in the "dll" files, we will give the assembly to unregister
                // not the Name string
                res = regSvr.UnregisterAssembly(assemToUnreg);
            }
            catch (Exception ex)
            {
                error = String.Format("Error while UnReging given Assembly. Error: {0}", ex.Message);
            }

            return res;
        }

        private String FormatClassId(String sourceClassId)
        {
            // remove the '{', '}' at the beginning and end of the string
            // convert all to lower case

            String tempClsId = (sourceClassId ?? String.Empty).ToLower();

            // Replace removes every '{', not only the first, but runs only when the id starts with
            // one; e.g. "{AB-CD}" becomes "ab-cd", and a null id becomes the empty string.
            if (tempClsId.StartsWith("{"))
            {
                tempClsId = tempClsId.Replace("{", String.Empty);
            }

            if (tempClsId.EndsWith("}"))
            {
                tempClsId = tempClsId.Replace("}", String.Empty);
            }

            return tempClsId;
        }
    }
}

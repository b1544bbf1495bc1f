/*
 * Extracts an uninstaller executable embedded in this assembly, loads it as a .NET assembly and
 * drives its uninstall logic through reflection. DeployAssembly must run first: it writes the
 * resource to the temp folder and stores the loaded assembly in WixAssembly, which
 * UninstallGivenProduct requires. UninstallGivenProduct then picks a type exposing a public static
 * ProcessCommandLine method, hands it the product key, reads its static productremoved flag into
 * ProductFound and only then invokes ProcessCommandLine, storing its bool in ProductUninstalled.
 * Both methods report problems through ErrorMsg and the desktop log as well as through their bool
 * results.
 */
namespace UninstallPreviousVersion
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    public class MsiWrapper :INotifyPropertyChanged
    {
        /// <summary>
        /// File name used both as a case-insensitive substring to find the resource and as the name
        /// of the file written to the temp folder.
        /// </summary>
        private readonly String _CDeployedWixFilename = "UninstallExcelAddin.exe";
        /// <summary>
        /// Exact manifest name used to open the resource stream; the substring check in
        /// DeployAssembly can pass while this name fails to open, which leads to the "Unable to
        /// find embedded resource name" branch.
        /// </summary>
        private readonly String _CResourceName = "UninstallPreviousVersion.UninstallExcelAddin.exe";

        private String _errMsg = null;
        private String _productKeyToUninstall;

        /// <summary>
        /// Set only by DeployAssembly after a successful load; while it is null
        /// UninstallGivenProduct refuses to run.
        /// </summary>
        private Assembly _wixAssembly = null;

        /// <summary>
        /// Returns true only when the resource was written to disk and Assembly.LoadFrom succeeded.
        /// An existing file of the same name in the temp folder is deleted and replaced, so
        /// repeated runs overwrite it.
        /// </summary>
        public bool DeployAssembly()
        {
            bool res = false;

            UninstallPreviousVersion.Db.Log(" ++ Starting with deployment");

            var assem = Assembly.GetExecutingAssembly();

            var resNames = assem.GetManifestResourceNames();

            if (resNames != null)
            {
                UninstallPreviousVersion.Db.Log(" Found embedded resources");

                // Case-insensitive containment, so any manifest name containing
                // "uninstallexceladdin.exe" in any case matches; FirstOrDefault yields null when
                // none does, sending control to the error branch below.
                String match = resNames.FirstOrDefault(x => (x.ToLower().Contains(this._CDeployedWixFilename.ToLower())));

                if (!String.IsNullOrWhiteSpace(match))
                {
                    UninstallPreviousVersion.Db.Log("Found '" + this._CDeployedWixFilename + "' embedded resource");

                    var tmpPath = Path.GetTempPath();

                    var fullName = Path.Combine(tmpPath, this._CDeployedWixFilename);

                    UninstallPreviousVersion.Db.Log("full name: " + (fullName ?? "NUL"));

                    using (Stream resStream = assem.GetManifestResourceStream(this._CResourceName))
                    {
                        if (resStream != null)
                        {
                            UninstallPreviousVersion.Db.Log("Able to open Resource Stream");

                            // The earlier copy is removed before File.Create writes the new one.
                            if (File.Exists(fullName))
                            {
                                File.Delete(fullName);
                            }

                            using (FileStream fstrm = File.Create(fullName))
                            {
                                // The whole resource is copied through one buffer sized to the
                                // stream's Length.
                                long buflen = resStream.Length;
                                byte[] buf = new byte[buflen];
                                resStream.Read(buf, 0, (int)buflen);
                                fstrm.Write(buf, 0, (int)buflen);
                            }

                            UninstallPreviousVersion.Db.Log("Exiting resource Stream using");

                            // let's load the assem
                            try
                            {
                                // LoadFrom loads the written file as a managed assembly; a file
                                // that is not a loadable .NET image throws here and is reported
                                // through ErrorMsg, leaving res false.
                                this.WixAssembly = Assembly.LoadFrom(fullName);

                                res = true;
                            }
                            catch (Exception ex)
                            {
                                this.ErrorMsg = String.Format("Unable to load assemlby from embedded resource file. Error: {0}", ex.Message);
                                UninstallPreviousVersion.Db.Log("Unable to load assemlby from embedded resource file. Error: " + ex.Message);
                            }
                        }
                        else
                        {
                            this.ErrorMsg = "Unable to find embedded resource name: " + this._CResourceName;
                            UninstallPreviousVersion.Db.Log("Unable to find embedded resource name: " + this._CResourceName);
                        }
                    }

                    UninstallPreviousVersion.Db.Log("Exiting resource Stream using");
                }
                else
                {
                    this.ErrorMsg = "Unable to find embedded resource name: " + this._CDeployedWixFilename;
                    UninstallPreviousVersion.Db.Log("Unable to find embedded resource name: " + this._CDeployedWixFilename);
                }
            }

            UninstallPreviousVersion.Db.Log(" -- Exiting deployment of Wix Uninstaller");

            return res;
        }

        /// <summary>
        /// Needs DeployAssembly to have succeeded. Returns true when a candidate type was found and
        /// the reflection steps ran without throwing, even if the product was not found, so callers
        /// read ProductFound and ProductUninstalled for the outcome.
        /// </summary>
        public bool UninstallGivenProduct(String prodKey)
        {
            bool res = false;

            // Reset first so that false is what remains on every early exit or failure.
            this.ProductUninstalled = false;

            UninstallPreviousVersion.Db.Log("For uninstall, check if WixAssembly is not null");

            if (this.WixAssembly != null)
            {
                Type uninstallerType = null;

                try
                {
                    // The flag clause is a broad OR; the selecting is done by the two member
                    // checks, a public static method named processcommandline and a property named
                    // productremoved, both compared in lower case. Sorting by lower-cased name
                    // makes the pick repeatable when several types qualify.
                    var candidateTypes =
                        from t in this.WixAssembly.GetTypes()
                        where ((t.IsClass || t.IsAbstract || t.IsAutoClass || t.IsInterface || t.IsExplicitLayout || t.IsLayoutSequential || t.IsPublic)
                                && (t.GetMethods((BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy)).Any(m => (m.Name.ToLower() == "processcommandline")))
                                && (t.GetProperties().Any(p => (p.Name.ToLower() == "productremoved")))
                                )
                        orderby t.Name.ToLower()
                        select t;

                    uninstallerType = candidateTypes.FirstOrDefault();
                }
                catch(Exception ex)
                {
                    // GetTypes can throw, for example when some types fail to load; the error is
                    // only logged, uninstallerType stays null and the fallback search runs.
                    UninstallPreviousVersion.Db.Log("error when finding membes in wix assembly: " + (ex.Message??"NUL"));
                }

                // Fallback: a type with ProcessCommandLine but no ProductRemoved property.
                if (uninstallerType == null)
                {
                    try
                    {
                        var candidateTypes2 = from t in this.WixAssembly.GetTypes()
                                              where ((t.IsClass || t.IsAbstract || t.IsAutoClass || t.IsInterface || t.IsExplicitLayout || t.IsLayoutSequential || t.IsPublic)
                                                     && (t.GetMethods((BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy)).Any(m => (m.Name.ToLower() == "processcommandline")))
                                                     && (t.GetProperties().All(p => (p.Name.ToLower() != "productremoved")))
                                                    )
                                              orderby t.Name.ToLower()
                                              select t;

                        uninstallerType = candidateTypes2.FirstOrDefault();
                    }
                    catch (Exception ex)
                    {
                        UninstallPreviousVersion.Db.Log("error when finding membes in wix assembly: " + (ex.Message??"NUL"));
                    }
                }

                if (uninstallerType != null)
                {                    
                    UninstallPreviousVersion.Db.Log("Found Type: " + uninstallerType.FullName ?? "NUL");

                    try
                    {
                        // Here the exact name ProcessCommandLine with a bool return is required,
                        // unlike the lower-case match used to pick the type; Single throws when
                        // none or several overloads match, ending in the catch below.
                        var methodInfos = uninstallerType.GetMethods((BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy));

                        var mi =  (from m in methodInfos
                                    where ((m.Name == "ProcessCommandLine")
                                           && (m.ReturnType == typeof(bool)))
                                    select m).Single();

                        if (mi != null)
                        {
                            UninstallPreviousVersion.Db.Log(" Found 'ProcessCommandLine' method");

                            object resPropInfo = null;
                            object resObj = null;

                            // The product key reaches the uninstaller only by setting this public
                            // static property on the chosen type; when the type lacks it, the key
                            // is not handed over.
                            var prodProp = uninstallerType.GetProperty("strproductKeyToUninstall", (BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy));

                            if (prodProp != null)
                            {
                                prodProp.SetValue(null, prodKey, null);
                            }

                            // GetProperty without IgnoreCase is case-sensitive, so this exact
                            // lower-case name must exist as a public static property, although the
                            // search above matched the name in any case.
                            var resProp = uninstallerType.GetProperty("productremoved", (BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy));
                            
                            // When the chosen type has no static productremoved property, the
                            // search moves to a type implementing an interface whose name contains
                            // "productsvr". uninstallerType is null when nothing matches, and
                            // GetProperty on it then throws, ending in the catch.
                            if (resProp == null)
                            {
                                // GetInterfaces includes inherited interfaces and Contains
                                // compares by identity, so only types implementing impInterface
                                // directly or through a base qualify below.
                                var iSVRMatches = from t in this.WixAssembly.GetTypes()
                                                  where ((t.IsInterface || t.IsAbstract) && (t.Name.ToLower().Contains("productsvr")))
                                                  select t;

                                var impInterface = iSVRMatches.FirstOrDefault();

                                var candidateTypes2 = from t in this.WixAssembly.GetTypes()
                                                      where ((t.GetInterfaces().Contains(impInterface) && (t.GetMethods((BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy)).Any(m => (m.Name.ToLower() == "processcommandline"))))
                                                            && (t.GetProperties().Any(p => (p.Name.ToLower() == "productremoved"))))
                                                      orderby t.Name.ToLower()
                                                      select t;

                                uninstallerType = candidateTypes2.FirstOrDefault();

                                resProp = uninstallerType.GetProperty("productremoved", (BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy));
                            }

                            if (resProp != null)
                            {
                                resPropInfo = resProp.GetValue(null, null);

                                UninstallPreviousVersion.Db.Log("Retrieved 'productremoved' prop");
                            }
                            else
                            {
                                UninstallPreviousVersion.Db.Log("Unable to find 'productremoved' prop");
                            }
                            
                            // The cast throws if productremoved is not a bool, landing in the
                            // catch. The flag is read before ProcessCommandLine runs, so it
                            // reflects the state the type reports up front.
                            if (resPropInfo != null)
                            {
                                this.ProductFound = (bool)resPropInfo;
                            }
                            else
                            {
                                this.ProductFound = false;
                            }

                            if (this.ProductFound)
                            {
                                var assignedObj = Assembly.GetExecutingAssembly();

                                // ProcessCommandLine receives an empty argument array and this
                                // executing assembly; Invoke takes a null target because the
                                // method was found among static members.
                                Object[] methodArgs = new Object[] { new String[0], assignedObj };

                                resObj = mi.Invoke(null, methodArgs);

                                UninstallPreviousVersion.Db.Log("Retrieved results for the 'ProcessCommandLine' method invocation");

                                if (resObj != null)
                                {
                                    // A non-bool return would throw on this cast and end in the
                                    // catch, leaving res false.
                                    this.ProductUninstalled = (bool)resObj;
                                    UninstallPreviousVersion.Db.Log("Boolean result is retrieved from the process");
                                }
                                else
                                {
                                    UninstallPreviousVersion.Db.Log("For some reason couldn't get the boolean result from the process");
                                }
                            }
                            else
                            {
                                this.ProductFound = false;
                                
                                UninstallPreviousVersion.Db.Log("Product was not found after process command line invocation, not able to determine if uninstall pass or not");
                            }
                        }
                        else
                        {
                            UninstallPreviousVersion.Db.Log("Unable to find 'ProcessCommandLine' method in Wix type: " + uninstallerType.FullName ?? "NUL");
                        }

                        // Set whenever the steps above did not throw, including when the product
                        // was not found.
                        res = true;
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from the reflection calls or the invoked uninstaller end up
                        // here; those thrown inside the invoked method arrive wrapped in
                        // TargetInvocationException, so ex.Message is the wrapper's text. res
                        // stays false.
                        this.ErrorMsg = String.Format("Uninstall of MSI Product error. Error: {0}", ex.Message);
                        
                        UninstallPreviousVersion.Db.Log("Uninstall of MSI Product error. Error: " + ex.Message);
                    }
                }
                else
                {
                    UninstallPreviousVersion.Db.Log("Didn't locate objType in wix assembly, !! PROBLEM !!");
                }
            }
            else
            {
                this.ErrorMsg = "Wix assembly is not set";
                
                UninstallPreviousVersion.Db.Log("Weird, pWixAssembly is not assigned");
            }

            UninstallPreviousVersion.Db.Log(" -- Exiting Uninstall of MSI Product, 'res' value: " + (res ? "TRUE" : "FALSE"));
            
            return res;
        }

        /// <summary>
        /// Last failure text from either method; it is overwritten but never cleared, so an earlier
        /// message can remain after a later success.
        /// </summary>
        public String ErrorMsg
        {
            get { return this._errMsg; }
            set { this._errMsg = value; }
        }

        public String ProductKeyToUninstall
        {
            get
            {
                return this._productKeyToUninstall;
            }
            set
            {
                this._productKeyToUninstall = value;
            }
        }

        /// <summary>
        /// Holds the productremoved value read before ProcessCommandLine is invoked; false when the
        /// property is missing or its value is null.
        /// </summary>
        public Boolean ProductFound { get; set; }

        /// <summary>
        /// Result of ProcessCommandLine; set only when ProductFound is true and the method returned
        /// a non-null value.
        /// </summary>
        public Boolean ProductUninstalled { get; set; }

        public Assembly WixAssembly
        {
            get { return this._wixAssembly; }
            // Private setter, so only DeployAssembly assigns the loaded assembly.
            private set { this._wixAssembly = value; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged with the given name; the handler is copied to a local first so an
        /// unsubscribe between the null check and the call cannot leave it null.
        /// </summary>
        public void NotifyPropChanged(String propName)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;

            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propName));
            }
        }
    }
 
}

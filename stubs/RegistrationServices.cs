// Stand-in for the framework's System.Runtime.InteropServices.RegistrationServices, whose
// UnregisterAssembly Mono does not implement (COM registration is Windows' own). Compiled into the
// program only when not building on Windows, where it takes the framework class's place. It does to
// the registry what unregistering does: deletes the CLSID key of each public class with a Guid.
namespace UninstallPreviousVersion
{
    using Microsoft.Win32;
    using System;
    using System.Reflection;
    using System.Runtime.InteropServices;

    public class RegistrationServices
    {
        public bool UnregisterAssembly(Assembly assembly)
        {
            bool res = false;

            foreach (Type t in assembly.GetExportedTypes())
            {
                GuidAttribute guid = (GuidAttribute)Attribute.GetCustomAttribute(t, typeof(GuidAttribute));

                if (t.IsClass && (guid != null))
                {
                    Registry.LocalMachine.DeleteSubKeyTree("Software\\Classes\\CLSID\\{" + guid.Value + "}", false);
                    res = true;
                }
            }

            return res;
        }
    }
}

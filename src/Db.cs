namespace UninstallPreviousVersion
{
    using System;
    using System.IO;

    /// <summary>
    /// Logging sink; Log appends each message as one line to UninstallPreviousVersion.log in the
    /// user's desktop folder, creating that folder when it is missing.
    /// </summary>
    public class Db
    {   public static void Log(String msg)
        {
            String desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            Directory.CreateDirectory(desktop);
            File.AppendAllText(Path.Combine(desktop, "UninstallPreviousVersion.log"), msg + Environment.NewLine);
        }
    }
}

namespace UninstallPreviousVersion
{
    using System;

    /// <summary>
    /// Logging sink; Log does nothing, so messages are discarded.
    /// </summary>
    public class Db
    {   public static void Log(String msg) { }
    }
}

using System;
using System.IO;

/// <summary>Writes a TFS stand-in state file and points TFS_STANDIN_STORE at it.</summary>
internal static class StandInStore
{
    public static string Write(string xml)
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, xml);
        Environment.SetEnvironmentVariable("TFS_STANDIN_STORE", path);
        return path;
    }
}

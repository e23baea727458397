// Stand-in for the Windows Installer API (msi.dll through an MSI interop wrapper), which is part
// of Windows and can't run here. It installs nothing: it records the log settings and the UI
// level, and writes each install request (package and properties) to the log file.
using System;
using System.IO;

namespace WindowsInstaller
{
    /// <summary>What the install log records.</summary>
    [Flags]
    public enum MsiInstallLogMode
    {
        Verbose = 0x1000
    }

    /// <summary>How the install log is written.</summary>
    [Flags]
    public enum MsiLogAttribute
    {
        FlushEachLine = 2
    }

    /// <summary>How much user interface the installer shows.</summary>
    public enum MsiInstallUILevel
    {
        Full = 5
    }

    /// <summary>Result codes of the install calls.</summary>
    public enum MsiError
    {
        Success = 0,
        FileNotFound = 2
    }

    /// <summary>The install calls, with the settings they keep for later calls in the process.</summary>
    public static class MsiInterop
    {
        private static MsiInstallLogMode logMode;
        private static string logFile;
        private static MsiInstallUILevel uiLevel;
        private static IntPtr uiWindow;

        /// <summary>Sets the log mode and file used by later install calls.</summary>
        public static MsiError MsiEnableLog(MsiInstallLogMode logMode, string logFile, MsiLogAttribute logAttributes)
        {
            MsiInterop.logMode = logMode;
            MsiInterop.logFile = logFile;
            return MsiError.Success;
        }

        /// <summary>Sets the UI level and parent window; returns the previous level and puts the previous window in window.</summary>
        public static MsiInstallUILevel MsiSetInternalUI(MsiInstallUILevel uiLevel, ref IntPtr window)
        {
            MsiInstallUILevel previous = MsiInterop.uiLevel;
            IntPtr previousWindow = uiWindow;
            MsiInterop.uiLevel = uiLevel;
            uiWindow = window;
            window = previousWindow;
            return previous;
        }

        /// <summary>Fails with FileNotFound when the package is missing; otherwise logs the package and the properties.</summary>
        public static MsiError MsiInstallProduct(string packagePath, string commandLine)
        {
            if (!File.Exists(packagePath))
            {
                return MsiError.FileNotFound;
            }

            if (logFile != null)
            {
                File.AppendAllText(logFile, string.Format(
                    "=== Install (log mode {0}, UI level {1}) ==={4}Package: {2}{4}Properties: {3}{4}",
                    logMode, uiLevel, packagePath, commandLine, Environment.NewLine));
            }

            return MsiError.Success;
        }
    }
}

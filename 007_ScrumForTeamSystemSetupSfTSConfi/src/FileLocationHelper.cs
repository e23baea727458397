/*
 * Builds the expected paths of the process template's metadata and zip files under the 32-bit
 * Program Files folder and reports whether each file exists there.
 */
using System;
using System.IO;

namespace ScrumForTeamSystem.Setup.SfTSConfigatorUI
{
    internal static class FileLocationHelper
    {
        private const string DefaultMetaDataFilePath = @"Scrum for Team System\ProcessTemplate\metadata.xml";
        private const string DefaultZipFilePath = @"Scrum for Team System\ProcessTemplate\ProcessTemplate.zip";

        public static bool TryGetDefaultMetaFilePath(out string metaDataFilePath)
        {
            // The out parameter is set even when the file is missing, so callers still get the
            // location that was probed.
            metaDataFilePath = Path.Combine(ProgramFilesx86(), DefaultMetaDataFilePath);
            return File.Exists(metaDataFilePath);
        }
        public static bool TryGetDefaultZipFilePath(out string zipFilePath)
        {
            zipFilePath = Path.Combine(ProgramFilesx86(), DefaultZipFilePath);
            return File.Exists(zipFilePath);
        }
        private static string ProgramFilesx86()
        {
            // An 8-byte pointer means a 64-bit process. PROCESSOR_ARCHITEW6432 is set for a 32-bit
            // process running on 64-bit Windows. In both cases the x86 folder holds 32-bit
            // installs.
            if (8 == IntPtr.Size
                || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
            {
                return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            }

            return Environment.GetEnvironmentVariable("ProgramFiles");
        }
    }
}

/*
 * Recursively deletes a directory tree and swallows any exception, so callers never learn whether
 * it failed.
 */
using System.IO;

namespace Draretix.Desktop.Services
{
    public static class DirectoryDeletionHelper
    {
        public static void DeleteDirectory(string directoryPath)
        {
            try {
                Directory.Delete(directoryPath, true);
            }
            catch {
            }
        }
    }
}

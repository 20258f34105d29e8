using System.IO;

namespace Utilities
{
    public static class FileSystemHelper
    {
        /// <summary>
        /// Creates the folder, and its parents, when it is missing
        /// </summary>
        public static void EnsureDirExists(string dir)
        {
            Directory.CreateDirectory(dir);
        }

        public static string GetTempDir()
        {
            return Path.GetTempPath();
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;

namespace Pribedex.Core
{
    /// <summary>
    /// File and folder helpers.
    /// </summary>
    public static class FileUtil
    {
        /// <summary>
        /// Deletes a file.
        /// </summary>
        /// <param name="path">
        /// The file path.
        /// </param>
        /// <param name="throwOnError">
        /// True: a failure throws; false: it is ignored.
        /// </param>
        public static void DeleteFile(string path, bool throwOnError)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception)
            {
                if (throwOnError)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// The folder that holds a file.
        /// </summary>
        /// <param name="path">
        /// The file path.
        /// </param>
        /// <returns>
        /// The folder path.
        /// </returns>
        public static string GetDirectoryFromFile(string path)
        {
            return Path.GetDirectoryName(path);
        }

        /// <summary>
        /// The folder that holds a file, or the fallback when the path has none.
        /// </summary>
        /// <param name="path">
        /// The file path.
        /// </param>
        /// <param name="fallback">
        /// The folder used when the path names none.
        /// </param>
        /// <returns>
        /// The folder path.
        /// </returns>
        public static string GetDirectoryFromFile(string path, string fallback)
        {
            var dir = string.IsNullOrEmpty(path) ? null : GetDirectoryFromFile(path);
            return string.IsNullOrEmpty(dir) ? fallback : dir;
        }

        /// <summary>
        /// Creates the folders that lead to a file.
        /// </summary>
        /// <param name="path">
        /// The file path.
        /// </param>
        public static void MakeSurePathToFileExist(string path)
        {
            Directory.CreateDirectory(GetDirectoryFromFile(path));
        }

        /// <summary>
        /// Opens a folder in the shell's file browser.
        /// </summary>
        /// <param name="path">
        /// The folder path.
        /// </param>
        public static void OpenFolder(string path)
        {
            Process.Start(path);
        }
    }
}

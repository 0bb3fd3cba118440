using System;
using System.IO;
using System.Reflection;

namespace FireRender.Types.Utils
{
    public static class IoUtils
    {
        /// <summary>
        /// The directory holding this library, where the parts of the program are installed.
        /// </summary>
        public static string GetExecutingDirectory()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// The part of a rooted path below baseDirectory, e.g. "tex/a.png" for "/m/tex/a.png" and
        /// "/m"; null when the path is relative, empty, or not under baseDirectory. Names compare
        /// without regard to case.
        /// </summary>
        public static string GetRelativePath(string path, string baseDirectory)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(baseDirectory) || !Path.IsPathRooted(path))
            {
                return null;
            }

            string fullPath = Path.GetFullPath(path);
            string fullBase = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase) ? fullPath.Substring(fullBase.Length) : null;
        }
    }
}

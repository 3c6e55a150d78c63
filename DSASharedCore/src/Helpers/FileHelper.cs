using System.IO;

namespace DSASharedCore.Helpers
{
    /// <summary>
    /// Tells whether a path may be read or deleted safely: no link on the way that could send it elsewhere.
    /// </summary>
    public class FileHelper
    {
        public enum PathSafetyEnum
        {
            NormalFile,
            SafeFile,
            NotFound,
            ReparsePoint
        }

        /// <summary>
        /// NormalFile for an existing file that is not a link (reparse point).
        /// </summary>
        public PathSafetyEnum IsFileSafe(string path)
        {
            if (!File.Exists(path))
            {
                return PathSafetyEnum.NotFound;
            }
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 ? PathSafetyEnum.ReparsePoint : PathSafetyEnum.NormalFile;
        }

        /// <summary>
        /// SafeFile when neither the path (if it exists) nor any folder above it is a link.
        /// </summary>
        public PathSafetyEnum IsDirectorySafe(string path)
        {
            for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            {
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                {
                    return PathSafetyEnum.ReparsePoint;
                }
            }
            return PathSafetyEnum.SafeFile;
        }
    }

    public static class ListExtensions
    {
        /// <summary>
        /// The items as one line, e.g. "1, 2, 3".
        /// </summary>
        public static string FlattenList<T>(this System.Collections.Generic.IEnumerable<T> list) => list == null ? "" : string.Join(", ", list);
    }
}

using System;
using System.Collections.Generic;
using System.IO;

namespace Garvotia.MelraVia.BuildControl
{
    public static class PathUtils
    {
        static readonly char[] s_separators = { '\\', '/' };

        /// <summary>
        /// The path of <paramref name="path"/> relative to the folder <paramref name="baseDir"/>, e.g.
        /// C:\a\b\c.txt from C:\a gives b\c.txt, from C:\a\d gives ..\b\c.txt; "" when both are equal.
        /// Paths on other roots are returned as they are.
        /// </summary>
        public static string GetRelativePath(string baseDir, string path)
        {
            var baseParts = Simplify(Path.GetFullPath(baseDir)).Split(s_separators, StringSplitOptions.RemoveEmptyEntries);
            var parts = Simplify(Path.GetFullPath(path)).Split(s_separators, StringSplitOptions.RemoveEmptyEntries);
            var comparison = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

            int common = 0;
            while (common < baseParts.Length && common < parts.Length && string.Equals(baseParts[common], parts[common], comparison))
                common++;
            if (common == 0 && Path.IsPathRooted(path) && Path.DirectorySeparatorChar == '\\')
                return path;

            var result = new List<string>();
            for (int i = common; i < baseParts.Length; i++)
                result.Add("..");
            for (int i = common; i < parts.Length; i++)
                result.Add(parts[i]);
            return string.Join(Path.DirectorySeparatorChar.ToString(), result);
        }

        /// <summary>
        /// Folds "." and ".." parts of a path without touching the disk, e.g. a\b\..\.\c gives a\c.
        /// Leading ".." parts of a relative path are kept.
        /// </summary>
        public static string Simplify(string path)
        {
            var parts = new List<string>();
            foreach (var part in path.Split(s_separators))
            {
                if (part == "." || (part == "" && parts.Count > 0))
                    continue;
                if (part == ".." && parts.Count > 0 && parts[parts.Count - 1] != ".." && parts[parts.Count - 1] != "")
                    parts.RemoveAt(parts.Count - 1);
                else
                    parts.Add(part);
            }
            var separator = path.IndexOf('\\') >= 0 ? '\\' : Path.DirectorySeparatorChar;
            var result = string.Join(separator.ToString(), parts);
            return result == "" && path.Length > 0 && Array.IndexOf(s_separators, path[0]) >= 0 ? separator.ToString() : result;
        }
    }
}

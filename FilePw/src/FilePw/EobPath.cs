/*
 * Paths of EoB store folders for /eob. A store folder is marked by its record folder (named
 * RECORD_DIR) directly inside it; record files end in RECORD_EXT. A path inside a store is shown as
 * a URL of the form eob://<store folder name>/<path below it>, with forward slashes.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace FilePw
{
    internal static class EobPath
    {
        public const string RECORD_DIR = ".eob";
        public const string RECORD_EXT = ".eobrec";
        public const string SCHEME = "eob://";

        static readonly Regex UrlRx = new Regex("eob://[^\"'\\r\\n,]*", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public static bool IsRecordDir(string dirName)
        {
            return string.Equals(dirName, RECORD_DIR, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsRecordFile(string fileName)
        {
            return fileName.EndsWith(RECORD_EXT, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The record folder of the nearest store folder that holds fullPath, or null.
        /// </summary>
        public static string FindStoreMark(string fullPath, Func<string, bool> dirExists)
        {
            string dir = Path.GetDirectoryName(fullPath.TrimEnd('\\', '/'));
            while (!string.IsNullOrEmpty(dir))
            {
                string mark = Path.Combine(dir, RECORD_DIR);
                if (dirExists(mark)) return mark;
                dir = Path.GetDirectoryName(dir);
            }
            return null;
        }

        /// <summary>
        /// The URL of a path inside a store folder (the store folder itself included), or null.
        /// </summary>
        public static string ToUrl(string fullPath)
        {
            string p = fullPath.TrimEnd('\\', '/');
            // Searching from a name inside p makes p itself the first folder tried.
            string mark = FindStoreMark(Path.Combine(p, RECORD_DIR), Directory.Exists);
            if (mark == null) return null;
            string store = Path.GetDirectoryName(mark);
            string rest = p.Substring(store.Length).Replace('\\', '/').TrimStart('/');
            return SCHEME + Path.GetFileName(store) + (rest.Length > 0 ? "/" + rest : "");
        }

        public static bool IsUrl(string path)
        {
            return path != null && path.StartsWith(SCHEME, StringComparison.OrdinalIgnoreCase);
        }

        public static string Display(string path)
        {
            string url = null;
            try { url = ToUrl(Path.GetFullPath(path)); } catch (Exception) { }
            return url ?? path;
        }

        /// <summary>
        /// Replaces the store name with an alias of kind S and each segment below it with kind F
        /// (keeping its extension) or D.
        /// </summary>
        public static string MaskUrls(string text, Func<char, string, string, string> alias)
        {
            return UrlRx.Replace(text, m =>
            {
                string[] parts = m.Value.Substring(SCHEME.Length).Split('/');
                StringBuilder sb = new StringBuilder(SCHEME).Append(alias('S', parts[0], ""));
                for (int i = 1; i < parts.Length; i++)
                {
                    sb.Append('/');
                    if (parts[i].Length == 0) continue;
                    string ext = Path.GetExtension(parts[i]);
                    bool isFile = i == parts.Length - 1 && ext.Length >= 2 && ext.Length <= 6 && !ext.Contains(" ");
                    sb.Append(isFile ? alias('F', parts[i], ext) : alias('D', parts[i], ""));
                }
                return sb.ToString();
            });
        }
    }
}

/*
 * The /x: patterns: wildcards (* and ?) separated by semicolons. A pattern without a path
 * separator is matched against the name of a file or folder; one with a separator against the
 * full path. A pattern ending in a separator matches folders only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace FilePw
{
    internal sealed class ExcludeFilter
    {
        private sealed class Pattern
        {
            public Regex Rx;
            public bool FullPath;
            public bool DirOnly;
        }

        private readonly List<Pattern> patterns = new List<Pattern>();

        /// <summary>
        /// Returns null for a spec with no pattern or with a character a path cannot hold.
        /// </summary>
        public static ExcludeFilter Parse(string spec)
        {
            if (spec == null) return null;
            ExcludeFilter f = new ExcludeFilter();
            foreach (string raw in spec.Split(';'))
            {
                string p = raw.Trim();
                if (p.Length == 0) continue;
                if (p.IndexOfAny(new[] { '<', '>', '|', '"' }) >= 0) return null;
                bool dirOnly = p.EndsWith("\\") || p.EndsWith("/");
                if (dirOnly) p = p.TrimEnd('\\', '/');
                if (p.Length == 0) return null;
                string rx = "^" + Regex.Escape(p.Replace('/', '\\')).Replace("\\*", ".*").Replace("\\?", ".")
                    .Replace("\\\\", "[\\\\/]") + "$";
                f.patterns.Add(new Pattern
                {
                    Rx = new Regex(rx, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
                    FullPath = p.IndexOfAny(new[] { '\\', '/' }) >= 0,
                    DirOnly = dirOnly
                });
            }
            return f.patterns.Count == 0 ? null : f;
        }

        public bool IsMatch(string fullName, string name, bool isDirectory)
        {
            foreach (Pattern p in patterns)
            {
                if (p.DirOnly && !isDirectory) continue;
                if (p.Rx.IsMatch(p.FullPath ? fullName.TrimEnd('\\', '/') : name)) return true;
            }
            return false;
        }
    }
}

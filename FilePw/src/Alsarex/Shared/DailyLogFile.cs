/*
 * Formats one CSV record: cells joined by commas, each quoted with inner quotes doubled when
 * quoteAll is set or the cell needs it.
 */
using System.Collections.Generic;
using System.Text;

namespace Alsarex.Shared
{
    internal static class DailyLogFile
    {
        public static string Csv(IEnumerable<string> cells, bool quoteAll)
        {
            StringBuilder sb = new StringBuilder();
            bool first = true;
            foreach (string cell in cells)
            {
                if (!first) sb.Append(',');
                first = false;
                string v = cell ?? "";
                if (quoteAll || v.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0)
                    sb.Append('"').Append(v.Replace("\"", "\"\"")).Append('"');
                else
                    sb.Append(v);
            }
            return sb.ToString();
        }
    }
}

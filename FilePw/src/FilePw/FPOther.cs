/*
 * Process-wide run helpers: the debug trace, the execution log (the log file, the console unless
 * /sm was given, and the CSV file with /csv) and the licence-dependent limited edition flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PIDCore;

namespace FilePw
{
	internal static class FPOther
	{
		/// <summary>
		/// Execution log. CheckArgs replaces it with /l: once that file could be opened.
		/// </summary>
		public static string logName = Path.Combine(Alsarex.Shared.AppEnvironment.ExecutableDirectory, "DRAVOLIX.log");

		/// <summary>
		/// A copy without a valid licence runs as the limited edition.
		/// </summary>
		public static bool IsLimitedEdition
		{
			get { return !GlobalPIDValues.pidValues.IsValid; }
		}

		public static void DebugLog(int code, string message)
		{
			System.Diagnostics.Debug.WriteLine(code.ToString() + " " + message);
		}

		public static void ExecLog(string line, params string[] row)
		{
			ExecLogLines(new List<string> { line }, row == null || row.Length == 0 ? null : new List<string[]> { row });
		}

		/// <summary>
		/// Writes the lines to the log and the console, and with /csv the rows to the CSV file that
		/// sits beside the log.
		/// </summary>
		public static void ExecLogLines(List<string> lines, List<string[]> rows)
		{
			if (FPBatch.ArgSIO)
			{
				foreach (string line in lines)
				{
					if (FPBatch.stdout != null) FPBatch.stdout.WriteLine(line);
					else Console.WriteLine(line);
				}
			}
			if (GConVal.conVal != null && !GConVal.conVal.LogEnabled) return;
			FPLog.Append(logName, lines);
			if (FPBatch.ArgCsv && rows != null)
			{
				FPLog.AppendCsv(Path.ChangeExtension(logName, ".csv"),
					rows.ConvertAll(r => Alsarex.Shared.DailyLogFile.Csv(r, true)));
			}
		}
	}
}

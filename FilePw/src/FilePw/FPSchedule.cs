/*
 * Scheduled checks: the task name, the checks of the dialog's fields, the command-mode switches
 * for the options, the command line shown in the preview, and the Task Scheduler XML that
 * TaskRegistrar registers. A task is this program's when its name has the DRAVOLIX_ prefix and its
 * registration source is SOURCE.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace FilePw
{
    internal static class FPSchedule
    {
        public const string PREFIX = "DRAVOLIX_";
        public const string SOURCE = "DRAVOLIX";
        /// <summary>
        /// The longest argument text an exec action is given.
        /// </summary>
        public const int MAX_ARGUMENTS = 8192;
        static readonly XNamespace Ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";

        public static string FullTaskName(string userPart)
        {
            return PREFIX + (userPart ?? "").Trim();
        }

        /// <summary>
        /// Null, or why the name cannot be a task name.
        /// </summary>
        public static string ValidateTaskName(string userPart)
        {
            string n = (userPart ?? "").Trim();
            if (n.Length == 0) return "Empty";
            if (n.IndexOfAny("\\/:*?\"<>|".ToCharArray()) >= 0 || n.Any(char.IsControl)) return "Chars";
            if (FullTaskName(n).Length > 238) return "Length";
            return null;
        }

        public static bool IsDravolixTask(string taskName, string registrationSource)
        {
            if (taskName == null || !taskName.StartsWith(PREFIX, StringComparison.OrdinalIgnoreCase)) return false;
            // An unreadable definition is judged by the name alone.
            return registrationSource == null || registrationSource == SOURCE;
        }

        /// <summary>
        /// A drive or UNC path (or, where the separator is a slash, a path from the root) with no
        /// character a path cannot hold.
        /// </summary>
        static bool IsFullPath(string path)
        {
            return path.IndexOfAny(Path.GetInvalidPathChars()) < 0 && path.IndexOfAny("*?\"<>|".ToCharArray()) < 0
                && (Regex.IsMatch(path, @"^([A-Za-z]:[\\/]|\\\\[^\\])") || (Path.DirectorySeparatorChar == '/' && path.StartsWith("/")));
        }

        /// <summary>
        /// Null, or the field that is wrong: Folder (required), Log, Df, Xl, Mc (full paths when
        /// given; the report ends in .xlsx) or X (the exclusion patterns).
        /// </summary>
        public static string ValidateOptions(ScheduleOptions o)
        {
            string folder = (o.CheckPath ?? "").Trim();
            if (folder.Length == 0 || !IsFullPath(folder)) return "Folder";
            string log = (o.LogPath ?? "").Trim(), df = (o.DiffState ?? "").Trim(),
                xl = (o.Report ?? "").Trim(), mc = (o.MacroList ?? "").Trim(), x = (o.Exclude ?? "").Trim();
            if (log.Length > 0 && !IsFullPath(log)) return "Log";
            if (df.Length > 0 && !IsFullPath(df)) return "Df";
            if (xl.Length > 0 && (!IsFullPath(xl) || !string.Equals(Path.GetExtension(xl), ".xlsx", StringComparison.OrdinalIgnoreCase))) return "Xl";
            if (mc.Length > 0 && !IsFullPath(mc)) return "Mc";
            if (x.Length > 0 && ExcludeFilter.Parse(x) == null) return "X";
            return null;
        }

        public static List<string> BuildArguments(ScheduleOptions o)
        {
            List<string> a = new List<string> { "/c:" + o.CheckPath.Trim() };
            Action<string, string> path = (sw, v) => { if (!string.IsNullOrWhiteSpace(v)) a.Add(sw + v.Trim()); };
            path("/l:", o.LogPath);
            path("/df:", o.DiffState);
            path("/xl:", o.Report);
            path("/mc:", o.MacroList);
            path("/x:", o.Exclude);
            if (o.Csv) a.Add("/csv");
            if (o.FileInfo) a.Add("/fi");
            if (o.ExitUnprotected) a.Add("/eu");
            if (o.ExtraFormats) a.Add("/ef");
            if (o.Purview) a.Add("/pv");
            if (o.Secret) a.Add("/sd");
            if (o.NoComment) a.Add("/nc");
            if (o.Mail) a.Add("/mail");
            return a;
        }

        /// <summary>
        /// Quotes one argument by the Microsoft C runtime rules, as DRAVOLIXCmd passes them on.
        /// </summary>
        static string Quote(string arg)
        {
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return arg;
            StringBuilder sb = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in arg)
            {
                if (c == '\\') { slashes++; continue; }
                sb.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
                slashes = 0;
                sb.Append(c);
            }
            return sb.Append('\\', slashes * 2).Append('"').ToString();
        }

        static string Arguments(IEnumerable<string> args)
        {
            return string.Join(" ", args.Select(Quote));
        }

        public static string CommandLine(string command, List<string> args)
        {
            return Quote(command) + (args.Count > 0 ? " " + Arguments(args) : "");
        }

        /// <summary>
        /// Null, "Days" for a weekly task with no day, "Arguments" for arguments the action cannot
        /// hold, or the name of another field that is out of range.
        /// </summary>
        public static string ValidateSpec(ScheduleSpec s)
        {
            if (string.IsNullOrWhiteSpace(s.TaskName)) return "TaskName";
            if (string.IsNullOrWhiteSpace(s.Command)) return "Command";
            if (s.Hour < 0 || s.Hour > 23 || s.Minute < 0 || s.Minute > 59) return "Time";
            if (s.Kind == ScheduleKind.Weekly && (s.Days == null || s.Days.Length == 0)) return "Days";
            if (s.Kind == ScheduleKind.Monthly && (s.DayOfMonth < 1 || s.DayOfMonth > 31)) return "DayOfMonth";
            if (s.Arguments == null || s.Arguments.Any(a => a.IndexOfAny(new[] { '\r', '\n' }) >= 0)
                || Arguments(s.Arguments).Length > MAX_ARGUMENTS) return "Arguments";
            return null;
        }

        /// <summary>
        /// The next time of day at or after now: today when it is still ahead, else tomorrow.
        /// </summary>
        public static DateTime StartBoundary(DateTime now, int hour, int minute)
        {
            DateTime t = now.Date.AddHours(hour).AddMinutes(minute);
            return t > now ? t : t.AddDays(1);
        }

        public static string BuildXml(ScheduleSpec s)
        {
            XElement schedule;
            switch (s.Kind)
            {
                case ScheduleKind.Weekly:
                    schedule = new XElement(Ns + "ScheduleByWeek",
                        new XElement(Ns + "DaysOfWeek", s.Days.Distinct().OrderBy(d => d).Select(d => new XElement(Ns + d.ToString()))),
                        new XElement(Ns + "WeeksInterval", 1));
                    break;
                case ScheduleKind.Monthly:
                    schedule = new XElement(Ns + "ScheduleByMonth",
                        new XElement(Ns + "DaysOfMonth", new XElement(Ns + "Day", s.DayOfMonth)),
                        new XElement(Ns + "Months", CultureInfo.InvariantCulture.DateTimeFormat.MonthNames.Take(12).Select(m => new XElement(Ns + m))));
                    break;
                default:
                    schedule = new XElement(Ns + "ScheduleByDay", new XElement(Ns + "DaysInterval", 1));
                    break;
            }
            XElement exec = new XElement(Ns + "Exec",
                new XElement(Ns + "Command", s.Command),
                new XElement(Ns + "Arguments", Arguments(s.Arguments)));
            if (!string.IsNullOrEmpty(s.WorkingDirectory)) exec.Add(new XElement(Ns + "WorkingDirectory", s.WorkingDirectory));
            XElement principal = new XElement(Ns + "Principal", new XAttribute("id", "Author"));
            if (!string.IsNullOrEmpty(s.UserId)) principal.Add(new XElement(Ns + "UserId", s.UserId));
            principal.Add(new XElement(Ns + "LogonType", s.RunWhenLoggedOff ? "S4U" : "InteractiveToken"),
                new XElement(Ns + "RunLevel", "LeastPrivilege"));

            XElement task = new XElement(Ns + "Task", new XAttribute("version", "1.2"),
                new XElement(Ns + "RegistrationInfo",
                    new XElement(Ns + "Author", s.Author ?? ""),
                    new XElement(Ns + "Description", s.Description ?? ""),
                    new XElement(Ns + "Source", SOURCE)),
                new XElement(Ns + "Triggers",
                    new XElement(Ns + "CalendarTrigger",
                        new XElement(Ns + "StartBoundary", StartBoundary(s.Now, s.Hour, s.Minute).ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture)),
                        new XElement(Ns + "Enabled", "true"),
                        schedule)),
                new XElement(Ns + "Principals", principal),
                new XElement(Ns + "Settings",
                    new XElement(Ns + "MultipleInstancesPolicy", "IgnoreNew"),
                    new XElement(Ns + "DisallowStartIfOnBatteries", "false"),
                    new XElement(Ns + "StopIfGoingOnBatteries", "false"),
                    new XElement(Ns + "StartWhenAvailable", "true"),
                    new XElement(Ns + "Enabled", "true")),
                new XElement(Ns + "Actions", new XAttribute("Context", "Author"), exec));
            return "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n" + task.ToString();
        }
    }
}

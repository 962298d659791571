/*
 * Checks how a scheduled task is built from user options: the argument list, the quoted command
 * line, the task XML for daily and weekly triggers, and the validation that names the failing
 * field. The fixed Options and Spec helpers give every test the same known input.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Xunit;

namespace FilePw.Tests
{
    public class ScheduleTests
    {
        /// <summary>
        /// The namespace of the task XML; every element lookup has to be qualified with it.
        /// </summary>
        static readonly XNamespace Ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";

        /// <summary>
        /// CheckPath has spaces around it, and DiffState and MacroList are empty, so the tests can
        /// show trimming and the dropping of empty options.
        /// </summary>
        static ScheduleOptions Options()
        {
            return new ScheduleOptions
            {
                CheckPath = " C:\\Shared Docs ", LogPath = "C:\\logs\\check.log", DiffState = "", Report = "C:\\r\\report.xlsx",
                MacroList = "", Exclude = "~$*", Csv = true, Secret = true, Mail = true
            };
        }

        /// <summary>
        /// Now is fixed so that the computed start time can be compared exactly.
        /// </summary>
        static ScheduleSpec Spec(ScheduleKind kind, params DayOfWeek[] days)
        {
            return new ScheduleSpec
            {
                TaskName = FPSchedule.FullTaskName("Nightly"), Command = "C:\\Tools\\DRAVOLIXCmd.exe", WorkingDirectory = "C:\\Tools",
                Arguments = FPSchedule.BuildArguments(Options()), Kind = kind, Hour = 2, Minute = 30, Days = days,
                UserId = "PC\\user", Author = "PC\\user", Description = "check", Now = new DateTime(2026, 12, 18, 10, 0, 0)
            };
        }

        [Fact]
        public void ArgumentsAndCommandLine()
        {
            List<string> args = FPSchedule.BuildArguments(Options());
            // The expected order is folder, log, report, exclude and then the switches. The empty
            // DiffState and MacroList give no argument, and the folder is trimmed.
            Assert.Equal(new[] { "/c:C:\\Shared Docs", "/l:C:\\logs\\check.log", "/xl:C:\\r\\report.xlsx", "/x:~$*", "/csv", "/sd", "/mail" }, args);
            // Only the argument that holds a space is quoted in the joined line.
            Assert.Equal("C:\\Tools\\DRAVOLIXCmd.exe \"/c:C:\\Shared Docs\" /l:C:\\logs\\check.log /xl:C:\\r\\report.xlsx /x:~$* /csv /sd /mail",
                FPSchedule.CommandLine("C:\\Tools\\DRAVOLIXCmd.exe", args));
        }

        [Fact]
        public void DailyAndWeeklyTaskXml()
        {
            // The text is parsed from the first '<' after its first character, so everything
            // before that point is skipped.
            XElement daily = XElement.Parse(FPSchedule.BuildXml(Spec(ScheduleKind.Daily)).Substring(FPSchedule.BuildXml(Spec(ScheduleKind.Daily)).IndexOf('<', 1)));
            XElement trigger = daily.Element(Ns + "Triggers").Element(Ns + "CalendarTrigger");
            // Now is 10:00, which is already past the 02:30 run time, so the first start falls on
            // the next day at 02:30.
            Assert.Equal("2026-12-19T02:30:00", (string)trigger.Element(Ns + "StartBoundary"));
            Assert.Equal("1", (string)trigger.Element(Ns + "ScheduleByDay").Element(Ns + "DaysInterval"));
            Assert.Equal(FPSchedule.SOURCE, (string)daily.Element(Ns + "RegistrationInfo").Element(Ns + "Source"));
            XElement exec = daily.Element(Ns + "Actions").Element(Ns + "Exec");
            Assert.Equal("C:\\Tools\\DRAVOLIXCmd.exe", (string)exec.Element(Ns + "Command"));
            Assert.StartsWith("\"/c:C:\\Shared Docs\" /l:", (string)exec.Element(Ns + "Arguments"));
            // The principal is expected to use the interactive logon type.
            Assert.Equal("InteractiveToken", (string)daily.Element(Ns + "Principals").Element(Ns + "Principal").Element(Ns + "LogonType"));

            string weeklyText = FPSchedule.BuildXml(Spec(ScheduleKind.Weekly, DayOfWeek.Friday, DayOfWeek.Monday));
            XElement weekly = XElement.Parse(weeklyText.Substring(weeklyText.IndexOf('<', 1)));
            XElement week = weekly.Element(Ns + "Triggers").Element(Ns + "CalendarTrigger").Element(Ns + "ScheduleByWeek");
            // The days are given as Friday then Monday but are expected as Monday then Friday, so
            // the output follows week order, not input order.
            Assert.Equal(new[] { "Monday", "Friday" }, System.Linq.Enumerable.Select(week.Element(Ns + "DaysOfWeek").Elements(), e => e.Name.LocalName));
            // A task counts as one of ours only when both its name and its Source match; another
            // source or a null source fails.
            Assert.True(FPSchedule.IsDravolixTask("DRAVOLIX_Nightly", FPSchedule.SOURCE));
            Assert.False(FPSchedule.IsDravolixTask("DRAVOLIX_Nightly", "Someone else"));
            Assert.False(FPSchedule.IsDravolixTask("Backup", null));
        }

        [Fact]
        public void ValidationErrors()
        {
            Assert.Null(FPSchedule.ValidateTaskName("Nightly"));
            // A blank name or one holding '/' gets an error, while a valid name gives null.
            Assert.NotNull(FPSchedule.ValidateTaskName("  "));
            Assert.NotNull(FPSchedule.ValidateTaskName("a/b"));

            Assert.Null(FPSchedule.ValidateOptions(Options()));
            // Applies one change to fresh options and returns the key of the field that failed, or
            // null if all pass.
            Func<Action<ScheduleOptions>, string> bad = change => { ScheduleOptions o = Options(); change(o); return FPSchedule.ValidateOptions(o); };
            Assert.Equal("Folder", bad(o => o.CheckPath = ""));
            // The log path must be absolute, so a relative path fails.
            Assert.Equal("Log", bad(o => o.LogPath = "relative.log"));
            Assert.Equal("Df", bad(o => o.DiffState = "state.csv"));
            // A report path ending in .csv is rejected.
            Assert.Equal("Xl", bad(o => o.Report = "C:\\r\\report.csv"));
            Assert.Equal("Mc", bad(o => o.MacroList = "m.csv"));
            Assert.Equal("X", bad(o => o.Exclude = "a|b"));
            // Every field key must have a resource string under FRM_SCHED_ERR_ plus its
            // upper-cased name, so the UI can show each error.
            foreach (string field in new[] { "Folder", "Log", "Df", "Xl", "Mc", "X", "Days", "Arguments" })
                Assert.NotNull(MultiCommon.CultureControl.GetResString("FRM_SCHED_ERR_" + field.ToUpperInvariant()));

            Assert.Null(FPSchedule.ValidateSpec(Spec(ScheduleKind.Daily)));
            // A weekly trigger with no days fails on Days.
            Assert.Equal("Days", FPSchedule.ValidateSpec(Spec(ScheduleKind.Weekly)));
            ScheduleSpec longArgs = Spec(ScheduleKind.Daily);
            // "/c:" plus MAX_ARGUMENTS characters goes past the limit, so the spec fails on
            // Arguments.
            longArgs.Arguments = new List<string> { "/c:" + new string('x', FPSchedule.MAX_ARGUMENTS) };
            Assert.Equal("Arguments", FPSchedule.ValidateSpec(longArgs));
        }
    }
}

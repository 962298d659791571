/*
 * Looks up, registers, lists and deletes tasks in the root folder of the Windows Task Scheduler
 * through its COM service. Each method opens a fresh connection with RootFolder and uses
 * late-bound dynamic calls, so no state is shared between calls. Ownership is judged by
 * FPSchedule.IsDravolixTask from the task name and registration source. List and Delete rely on that
 * check, and Delete asks Find before removing anything.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Linq;
using Ionic.Zip;
using Ionic.Zlib;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;
using System.Net.Mail;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace FilePw
{
    internal static class TaskRegistrar
    {
        const int TASK_CREATE = 0x02;
        /// <summary>
        /// Create-or-update is the create flag combined with the update flag, so an existing task
        /// of the same name is replaced instead of raising an error.
        /// </summary>
        const int TASK_CREATE_OR_UPDATE = 0x06;
        /// <summary>
        /// S4U lets the task run while the user is logged off without a stored password, while an
        /// interactive token needs the user to be logged on.
        /// </summary>
        const int TASK_LOGON_S4U = 2;
        const int TASK_LOGON_INTERACTIVE_TOKEN = 3;
        const int TASK_ACTION_EXEC = 0;

        static object RootFolder()
        {
            // Passing true to GetTypeFromProgID makes it throw if the scheduler service is not
            // registered. Connect with no arguments uses the local machine and the current user.
            dynamic svc = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", true)!)!;
            svc.Connect();
            return svc.GetFolder("\\");
        }

        /// <summary>
        /// A missing task can arrive either as FileNotFoundException or as an exception carrying
        /// this HResult, so both are treated as absent.
        /// </summary>
        static bool IsNotFound(Exception e) =>
            e is FileNotFoundException || e.HResult == unchecked((int)0x80070002);

        // Finds the task of any origin by exact name.
        public static TaskPresence Find(string name)
        {
            dynamic folder = RootFolder();
            dynamic task;
            // Only not-found is caught here. Other failures, such as denied access, propagate to
            // the caller.
            try { task = folder.GetTask(name); }
            catch (Exception e) when (IsNotFound(e)) { return TaskPresence.None; }

            string? definition = null;
            try { definition = (string)task.Definition.RegistrationInfo.Source; }
            catch (Exception) { }   // unreadable definition: judge by name alone

            return FPSchedule.IsDravolixTask(name, definition) ? TaskPresence.Dravolix : TaskPresence.Other;
        }

        public static void Register(ScheduleSpec spec, string xml, bool overwrite)
        {
            dynamic folder = RootFolder();
            // Without overwrite, registering a name that already exists throws.
            folder.RegisterTask(
                spec.TaskName, xml,
                overwrite ? TASK_CREATE_OR_UPDATE : TASK_CREATE, spec.UserId,
                null,                                         // no password (S4U / interactive)
                spec.RunWhenLoggedOff ? TASK_LOGON_S4U : TASK_LOGON_INTERACTIVE_TOKEN,
                null);                                        // sddl
        }

        public static List<DravolixTaskInfo> List()
        {
            var found = new List<DravolixTaskInfo>();
            dynamic folder = RootFolder();
            // A flag of 0 leaves hidden tasks out, and subfolders are never searched.
            foreach (dynamic task in folder.GetTasks(0))
            {
                try
                {
                    string taskName = (string)task.Name;
                    // The cheap name check runs first, so only candidate tasks have their
                    // definition read.
                    if (!taskName.StartsWith("DRAVOLIX_", StringComparison.OrdinalIgnoreCase))
                        continue;
                    dynamic definition = task.Definition;
                    string? registeredBy = (string)definition.RegistrationInfo.Source;
                    if (!FPSchedule.IsDravolixTask(taskName, registeredBy))
                        continue;

                    var info = new DravolixTaskInfo
                    {
                        Name = taskName,
                        Enabled = (bool)task.Enabled,
                        NextRun = (DateTime)task.NextRunTime,
                        LastRun = (DateTime)task.LastRunTime,
                        LastResult = (int)task.LastTaskResult,
                    };
                    // Only the first exec action supplies Arguments. If there is none, the default
                    // value stays.
                    foreach (dynamic a in definition.Actions)
                    {
                        if ((int)a.Type == TASK_ACTION_EXEC)
                        {
                            info.Arguments = (string)a.Arguments;
                            break;
                        }
                    }
                    found.Add(info);
                }
                catch (Exception) { }   // malformed record: skip it
            }
            // Sorting ignores case, so "dravolix_b" comes after "DRAVOLIX_a".
            return found.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static bool Delete(string name)
        {
            // A result of None or Other returns false and leaves the task untouched.
            if (Find(name) != TaskPresence.Dravolix)
                return false;                           // never delete another program's task
            dynamic folder = RootFolder();
            folder.DeleteTask(name, 0);
            return true;
        }
    }
}

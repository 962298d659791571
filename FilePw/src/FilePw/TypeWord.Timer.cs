/*
 * The timer part of TypeWord: when an open or save runs past WaitTime, the Word process this class
 * started is killed, which makes the blocked call throw; the caller then sees bTimeOut.
 */
using System;
using System.Diagnostics;
using System.Timers;

namespace FilePw
{
    partial class TypeWord
    {
        private static void OnElapsed_TimersTimer(object source, ElapsedEventArgs e)
        {
            timer.Stop();
            bTimeOut = true;
            int pid = ownPid;
            DateTime start = ownStart;
            try
            {
                // Only the process this class started is killed; a Word the user runs, or one
                // this class attached to, is left alone.
                foreach (Process proc in Process.GetProcessesByName("winword"))
                {
                    using (proc)
                    {
                        if (pid != 0 && proc.Id == pid && proc.StartTime == start) proc.Kill();
                    }
                }
            }
            catch (Exception ex)
            {
                FPOther.DebugLog(ex.HResult, "TypeWord/OnElapsed: " + ex.Message);
            }
            finally
            {
                // The server is gone, so the next InitComObj creates a new instance.
                appObj = null;
                ownPid = 0;
            }
        }
    }
}

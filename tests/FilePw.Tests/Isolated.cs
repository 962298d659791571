using System;

namespace FilePw.Tests
{
    /// <summary>
    /// Runs DRAVOLIX.exe's own start in a new application domain, so each run begins with fresh
    /// static state, as a new process would. The licensed runs set the licence stand-in to a valid
    /// licence first.
    /// </summary>
    public sealed class Isolated : MarshalByRefObject
    {
        public int Run(string[] args, bool licensed)
        {
            if (licensed)
            {
                PIDCore.GlobalPIDValues.pidValues.IsValid = true;
                PIDCore.GlobalPIDValues.pidValues.LicenceStatus = PIDCore.LIC_STATUS.VALID;
                PIDCore.GlobalPIDValues.pidValues.Edition = 2;
            }
            Environment.SetEnvironmentVariable("FPCCMD_LAUNCHER", "1");
            return (int)typeof(FilePw.Program).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        public static int Command(params string[] args)
        {
            return Start(true, args);
        }

        public static int Start(bool licensed, params string[] args)
        {
            AppDomain domain = AppDomain.CreateDomain("DRAVOLIX", null,
                new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
            try
            {
                Isolated run = (Isolated)domain.CreateInstanceAndUnwrap(typeof(Isolated).Assembly.FullName, typeof(Isolated).FullName);
                return run.Run(args, licensed);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }
    }
}

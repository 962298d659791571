/*
 * Where the running program lives.
 */
using System;

namespace Alsarex.Shared
{
    internal static class AppEnvironment
    {
        public static string ExecutableDirectory
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }
    }
}

/*
 * Main finds the target next to the launcher, builds one command line with JoinArguments, and
 * starts the target with both output streams redirected. Two threads each run Copy from one child
 * stream to the matching console stream, so neither pipe can fill up and stall the child while the
 * other is being read. When the console code page is UTF-8, Copy uses CompleteUtf8Length to hold
 * back a trailing partial character. Main waits for the child to exit and for both copier threads
 * to finish before it returns the exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace DRAVOLIX.CmdLauncher
{
    internal static class Program
    {
        private const string TargetExe = "DRAVOLIX.exe";
        private const string LauncherVariable = "FPCCMD_LAUNCHER";
        private const int CP_UTF8 = 65001;

        [DllImport("kernel32.dll")]
        private static extern uint GetConsoleOutputCP();

        private static int Main(string[] args)
        {
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            string target = Path.Combine(directory, TargetExe);
            if (!File.Exists(target))
            {
                // Returns exit code 2 before anything is started.
                Console.Error.WriteLine("DRAVOLIXCmd: DRAVOLIX.exe was not found: " + directory);
                return 2;
            }

            if (args.Length == 0)
                args = new[] { "/H" };

            ProcessStartInfo start = new ProcessStartInfo(target, JoinArguments(args));
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.WorkingDirectory = Environment.CurrentDirectory;
            // The child inherits the launcher's environment, plus this variable set to "1".
            start.EnvironmentVariables[LauncherVariable] = "1";

            using (Process process = Process.Start(start))
            {
                Stream stdout = Console.OpenStandardOutput();
                Stream stderr = Console.OpenStandardError();
                // Read once and shared by both copier threads.
                bool utf8 = IsUtf8Console();

                Thread outputCopier = new Thread(delegate()
                {
                    Copy(process.StandardOutput.BaseStream, stdout, utf8);
                });
                Thread errorCopier = new Thread(delegate()
                {
                    Copy(process.StandardError.BaseStream, stderr, utf8);
                });
                outputCopier.Start();
                errorCopier.Start();
                process.WaitForExit();
                // Without these joins, Main could return while output that was already read is
                // still waiting to be written.
                outputCopier.Join();
                errorCopier.Join();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// If kernel32 or its entry point cannot be found, the console counts as not UTF-8, so Copy
        /// passes bytes through unsplit by character.
        /// </summary>
        private static bool IsUtf8Console()
        {
            try
            {
                return GetConsoleOutputCP() == CP_UTF8;
            }
            catch (DllNotFoundException)
            {
                return false;
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }
        }

        internal static void Copy(Stream from, Stream to, bool utf8)
        {
            byte[] buffer = new byte[4096];
            // Counts the bytes of an incomplete character kept at the start of the buffer; the
            // next Read appends after them.
            int remaining = 0;
            try
            {
                int nCount;
                while ((nCount = from.Read(buffer, remaining, buffer.Length - remaining)) > 0)
                {
                    int available = remaining + nCount;
                    // Example: a read leaves 10 bytes ending in E2 82, the first two bytes of a
                    // three-byte character. Copy writes 8 bytes and moves the 2 leftover bytes to
                    // the front.
                    int completeLength = utf8
                        ? CompleteUtf8Length(buffer, available)
                        : available;
                    if (completeLength > 0)
                    {
                        to.Write(buffer, 0, completeLength);
                        to.Flush();
                    }
                    remaining = available - completeLength;
                    if (remaining > 0)
                        Buffer.BlockCopy(buffer, completeLength, buffer, 0, remaining);
                }
                // At end of stream, leftover incomplete bytes are written as they are rather than
                // dropped.
                if (remaining > 0)
                {
                    to.Write(buffer, 0, remaining);
                    to.Flush();
                }
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Scans back from the end, at most four bytes, to the last byte that is not a continuation
        /// byte. If that byte's sequence fits before nCount, all bytes are complete; otherwise the
        /// buffer is cut just before it. Example: a buffer ending F0 9F 98 needs four bytes but has
        /// three, so nCount-3 is returned.
        /// </summary>
        internal static int CompleteUtf8Length(byte[] buffer, int nCount)
        {
            for (int trailingBytes = 0, i = nCount - 1; i >= 0 && trailingBytes < 4; i--, trailingBytes++)
            {
                byte value = buffer[i];
                if ((value & 0xC0) != 0x80)
                {
                    int characterLength =
                        (value & 0xE0) == 0xC0 ? 2 :
                        (value & 0xF0) == 0xE0 ? 3 :
                        (value & 0xF8) == 0xF0 ? 4 : 1;
                    if (nCount - i >= characterLength)
                        return nCount;
                    return i;
                }
            }
            return nCount;
        }

        internal static string JoinArguments(string[] args)
        {
            StringBuilder output = new StringBuilder();
            foreach (string arg in args)
            {
                if (output.Length > 0)
                    output.Append(' ');

                // A non-empty argument with no space, tab or quote is passed unquoted; an empty
                // argument becomes "".
                if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
                {
                    output.Append(arg);
                    continue;
                }

                // Quoting follows the Microsoft C runtime splitting rules: backslashes before a
                // quote are doubled, and one more backslash escapes the quote. Example: a\"b
                // becomes "a\\\"b".
                output.Append('"');
                int slashes = 0;
                foreach (char character in arg)
                {
                    if (character == '\\')
                    {
                        slashes++;
                        continue;
                    }
                    if (character == '"')
                        output.Append('\\', slashes * 2 + 1);
                    else
                        output.Append('\\', slashes);
                    slashes = 0;
                    output.Append(character);
                }
                // Trailing backslashes are doubled so the closing quote is not escaped. Example:
                // C:\my dir\ becomes "C:\my dir\\".
                output.Append('\\', slashes * 2);
                output.Append('"');
            }
            return output.ToString();
        }
    }
}

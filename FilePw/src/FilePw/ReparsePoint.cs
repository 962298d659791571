/*
 * The target of a junction or symbolic link: read with FSCTL_GET_REPARSE_POINT on Windows, and
 * with readlink where kernel32 is missing. Target stays null for anything else.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace FilePw
{
    /// <summary>
    /// Reads the target once, in the constructor; Target stays null when the path is not a reparse
    /// point, when the tag is neither a mount point nor a symbolic link, or on any error.
    /// </summary>
    internal sealed class ReparsePoint
    {
        const uint FSCTL_GET_REPARSE_POINT = 0x000900A8;
        const uint IO_REPARSE_TAG_MOUNT_POINT = 0xA0000003;
        const uint IO_REPARSE_TAG_SYMLINK = 0xA000000C;
        const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
        const uint FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern SafeFileHandle CreateFile(string name, uint access, FileShare share, IntPtr security,
            FileMode mode, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool DeviceIoControl(SafeFileHandle device, uint code, IntPtr inBuffer, int inSize,
            byte[] outBuffer, int outSize, out int returned, IntPtr overlapped);

        [DllImport("libc", SetLastError = true)]
        static extern int readlink(string path, byte[] buffer, int size);

        public string Target;

        public ReparsePoint(string path)
        {
            // Any failure, such as GetAttributes on a missing path, is logged here and leaves
            // Target null.
            try
            {
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0) return;
                try
                {
                    Target = ReadWindows(path);
                }
                catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
                {
                    // Reached only when kernel32 cannot be loaded. readlink returns a byte count
                    // with no terminator, so only those n bytes are decoded; a result of 0 or -1
                    // leaves Target null.
                    byte[] buf = new byte[4096];
                    int n = readlink(path.TrimEnd('/'), buf, buf.Length);
                    if (n > 0) Target = Encoding.UTF8.GetString(buf, 0, n);
                }
            }
            catch (Exception e)
            {
                FPOther.DebugLog(e.HResult, "ReparsePoint: " + e.Message + " -> " + path);
            }
        }

        static string ReadWindows(string path)
        {
            // Access 0 with backup semantics lets directories open as well as files, and the
            // open-reparse-point flag opens the link itself rather than what it points to.
            using (SafeFileHandle h = CreateFile(path, 0, FileShare.ReadWrite | FileShare.Delete, IntPtr.Zero,
                FileMode.Open, FILE_FLAG_BACKUP_SEMANTICS | FILE_FLAG_OPEN_REPARSE_POINT, IntPtr.Zero))
            {
                if (h.IsInvalid) return null;
                byte[] buf = new byte[16 * 1024];
                if (!DeviceIoControl(h, FSCTL_GET_REPARSE_POINT, IntPtr.Zero, 0, buf, buf.Length, out int _, IntPtr.Zero))
                    return null;
                uint tag = BitConverter.ToUInt32(buf, 0);
                // REPARSE_DATA_BUFFER: tag, length, reserved, then the substitute name offset and
                // length; symbolic links carry four more bytes of flags before the path buffer.
                int pathBuffer = tag == IO_REPARSE_TAG_MOUNT_POINT ? 16 : tag == IO_REPARSE_TAG_SYMLINK ? 20 : -1;
                if (pathBuffer < 0) return null;
                // The substitute name offset and length are byte counts from the start of the path
                // buffer. For a junction with offset 0 and length 40, 20 UTF-16 chars are read
                // from byte 16.
                int off = BitConverter.ToUInt16(buf, 8), len = BitConverter.ToUInt16(buf, 10);
                string target = Encoding.Unicode.GetString(buf, pathBuffer + off, len);
                // The NT prefix is dropped, so \??\C:\Data becomes C:\Data; a target without it is
                // returned unchanged.
                return target.StartsWith("\\??\\") ? target.Substring(4) : target;
            }
        }
    }
}

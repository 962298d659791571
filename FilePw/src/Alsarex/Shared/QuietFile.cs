/*
 * Opens a file for reading while leaving other programs free to read, write or delete it.
 */
using System.IO;

namespace Alsarex.Shared
{
    internal static class QuietFile
    {
        public static FileStream OpenRead(string path, int bufferSize, FileOptions options)
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, bufferSize, options);
        }
    }
}

/*
 * Serializes a Node tree into a byte array in the compound-file layout. Build numbers the nodes in
 * preorder and links each storage's children into a balanced sibling tree. It then packs small
 * streams into a mini-stream, sizes the FAT and DIFAT, and allocates sector chains in a fixed
 * order. The header, FAT, DIFAT, directory, mini FAT, mini-stream and large streams are written in
 * that same order.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.AcroForms;
using PdfSharp.Pdf.Security;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;

namespace FilePw
{
    internal static class CfbWriter
    {
        /// <summary>
        /// NOSTREAM shares FREESECT's value and marks an empty sibling or child link in directory
        /// entries.
        /// </summary>
        private const uint FREESECT = 0xFFFFFFFFu, ENDOFCHAIN = 0xFFFFFFFEu;
        private const uint FATSECT = 0xFFFFFFFDu, DIFSECT = 0xFFFFFFFCu, NOSTREAM = 0xFFFFFFFFu;
        /// <summary>
        /// Streams shorter than CUTOFF bytes go into the mini-stream in 64-byte sectors. All others
        /// use 512-byte sectors.
        /// </summary>
        private const int SS = 512, MSS = 64, CUTOFF = 4096;

        public class Node
        {
            public string Name; public byte[] Data; public List<Node> Children = new List<Node>();
            /// <summary>
            /// Null Data marks a storage. An empty array is a zero-length stream, which keeps Start
            /// at ENDOFCHAIN.
            /// </summary>
            public bool IsStream { get { return Data != null; } }
            public Node(string name, byte[] data = null) { Name = name; Data = data; }
            public Node Add(Node n) { Children.Add(n); return n; }
            /// <summary>
            /// Start, Left, Right and Child are filled in by Build. Id is the node's preorder
            /// index, which is also its directory entry index.
            /// </summary>
            public uint Start = ENDOFCHAIN, Left = NOSTREAM, Right = NOSTREAM, Child = NOSTREAM;
            public int Id;
        }

        public static byte[] Build(Node root)
        {
            var all = new List<Node>();
            // Preorder gives the root Id 0, which the directory loop relies on to write the root
            // entry type.
            Action<Node> walk = null; walk = n => { n.Id = all.Count; all.Add(n); foreach (Node c in n.Children) walk(c); };
            walk(root);
            foreach (Node lo in all.Where(x => !x.IsStream))
            {
                // Siblings are ordered by name length, then by upper-cased name. Tree turns the
                // sorted list into a balanced binary tree whose root becomes the parent's Child.
                var by = lo.Children.OrderBy(c => c.Name.Length).ThenBy(c => c.Name.ToUpperInvariant(), StringComparer.Ordinal).ToList();
                lo.Child = Tree(by, 0, by.Count - 1);
            }

            // Ministream: data of streams under the cut-off, each padded to 64-byte sectors.
            var mini = new MemoryStream();
            var miniFat = new List<uint>();
            foreach (Node n in all.Where(x => x.IsStream && x.Data.Length < CUTOFF && x.Data.Length != 0))
            {
                // For example, a 100-byte stream needs m = 2 mini sectors and takes 128 bytes.
                int m = (n.Data.Length + MSS - 1) / MSS;
                n.Start = (uint)miniFat.Count;
                // Count is read before each Add, so every entry points to the following mini
                // sector. A two-sector stream at 0 gives [1, ENDOFCHAIN].
                for (int i = 0; i < m; i++) miniFat.Add(i == m - 1 ? ENDOFCHAIN : (uint)(miniFat.Count + 1));
                mini.Write(n.Data, 0, n.Data.Length);
                mini.Write(new byte[m * MSS - n.Data.Length], 0, m * MSS - n.Data.Length);
            }

            // Each directory entry is 128 bytes, four per sector, so five nodes need two sectors.
            int dirS = (all.Count * 128 + SS - 1) / SS, minFatS = (miniFat.Count * 4 + SS - 1) / SS;
            int minS = (int)((mini.Length + SS - 1) / SS);
            var big = all.Where(x => x.IsStream && x.Data.Length >= CUTOFF).ToList();
            int bigS = big.Sum(n => (n.Data.Length + SS - 1) / SS);
            int totalData = dirS + minFatS + minS + bigS;

            // This finds the fewest FAT sectors whose 128 entries each cover all data sectors plus
            // the FAT and DIFAT sectors themselves. For example, totalData = 300 stops at fatS =
            // 3, since 384 >= 303.
            int fatS = 1, difS = 0;
            for (;;)
            {
                // The header holds 109 FAT sector numbers, and each DIFAT sector holds 127 more.
                difS = fatS > 109 ? (fatS - 109 + 126) / 127 : 0;
                if (fatS * 128 >= totalData + fatS + difS) break;
                fatS++;
            }
            int total = fatS + difS + totalData;

            var fat = new uint[fatS * 128];
            for (int i = 0; i < fat.Length; i++) fat[i] = FREESECT;
            int next = 0;
            // FAT sectors come first, as sectors 0 to fatS-1, which is what the header array
            // lists.
            for (int i = 0; i < fatS; i++) fat[next++] = FATSECT;
            int difStart = difS > 0 ? next : -1;
            for (int i = 0; i < difS; i++) fat[next++] = DIFSECT;
            Func<int, int> chain = count =>
            {
                if (count == 0) return -2;
                int s = next;
                // The index expression runs first, so (uint)next already names the following
                // sector.
                for (int i = 0; i < count; i++) fat[next++] = i == count - 1 ? ENDOFCHAIN : (uint)next;
                return s;
            };
            // This allocation order must match the write order below, or the size check fails. A
            // count of zero returns -2, which casts to ENDOFCHAIN.
            int dirStart = chain(dirS), minFatStart = chain(minFatS);
            // The root entry's start sector locates the mini-stream.
            root.Start = (uint)chain(minS);
            foreach (Node n in big) n.Start = (uint)chain((n.Data.Length + SS - 1) / SS);

            var f = new MemoryStream();
            var hdr = new byte[SS];
            new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }.CopyTo(hdr, 0);
            // Minor version 0x3E, major version 3, byte-order mark, sector shift 9 (512 bytes) and
            // mini sector shift 6 (64 bytes).
            Put16(hdr, 24, 0x003E); Put16(hdr, 26, 3); Put16(hdr, 28, 0xFFFE); Put16(hdr, 30, 9); Put16(hdr, 32, 6);
            Put32(hdr, 44, (uint)fatS); Put32(hdr, 48, (uint)dirStart); Put32(hdr, 56, (uint)CUTOFF);
            Put32(hdr, 60, minFatS > 0 ? (uint)minFatStart : ENDOFCHAIN); Put32(hdr, 64, (uint)minFatS);
            Put32(hdr, 68, difS > 0 ? (uint)difStart : ENDOFCHAIN); Put32(hdr, 72, (uint)difS);
            for (int i = 0; i < 109; i++) Put32(hdr, 76 + i * 4, i < fatS ? (uint)i : FREESECT);
            f.Write(hdr, 0, SS);

            var fatRaw = new byte[fat.Length * 4];
            for (int i = 0; i < fat.Length; i++) Put32(fatRaw, i * 4, fat[i]);
            f.Write(fatRaw, 0, fatRaw.Length);
            for (int i = 0; i < difS; i++)
            {
                var sec = new byte[SS];
                // DIFAT sector i lists FAT sectors from 109 + 127·i onward. Its last slot links to
                // the next DIFAT sector.
                for (int j = 0; j < 127; j++) { int k = 109 + i * 127 + j; Put32(sec, j * 4, k < fatS ? (uint)k : FREESECT); }
                Put32(sec, 508, (uint)(i == difS - 1 ? ENDOFCHAIN : (uint)(difStart + i + 1)));
                f.Write(sec, 0, SS);
            }

            var dir = new byte[dirS * SS];
            for (int i = 0; i < dir.Length / 128; i++)
            {
                int o = i * 128;
                // Padding entries stay zeroed except for their links, which are set to NOSTREAM.
                if (i >= all.Count) { Put32(dir, o + 68, NOSTREAM); Put32(dir, o + 72, NOSTREAM); Put32(dir, o + 76, NOSTREAM); continue; }
                Node n = all[i];
                byte[] nm = Encoding.Unicode.GetBytes(n.Name);
                Buffer.BlockCopy(nm, 0, dir, o, nm.Length);
                // The length counts the two-byte terminator, which comes from the zeroed buffer.
                Put16(dir, o + 64, nm.Length + 2);
                // Type 5 is the root, 2 a stream and 1 a storage. Byte 67 colors every entry
                // black.
                dir[o + 66] = i == 0 ? (byte)5 : (n.IsStream ? (byte)2 : (byte)1);
                dir[o + 67] = 1;
                Put32(dir, o + 68, n.Left); Put32(dir, o + 72, n.Right); Put32(dir, o + 76, n.Child);
                // The root's size is the mini-stream length. A storage has size 0.
                uint sz = i == 0 ? (uint)mini.Length : (n.IsStream ? (uint)n.Data.Length : 0);
                Put32(dir, o + 116, i == 0 ? (minS > 0 ? root.Start : ENDOFCHAIN) : (n.IsStream && sz > 0 ? n.Start : (n.IsStream ? ENDOFCHAIN : 0)));
                Put32(dir, o + 120, sz);
            }
            f.Write(dir, 0, dir.Length);

            var mfat = new byte[minFatS * SS];
            for (int i = 0; i < mfat.Length / 4; i++) Put32(mfat, i * 4, i < miniFat.Count ? miniFat[i] : FREESECT);
            f.Write(mfat, 0, mfat.Length);

            mini.WriteTo(f);
            // Pads the mini-stream to whole 512-byte sectors.
            f.Write(new byte[minS * SS - mini.Length], 0, (int)(minS * SS - mini.Length));
            foreach (Node n in big)
            {
                f.Write(n.Data, 0, n.Data.Length);
                int pad = (SS - n.Data.Length % SS) % SS; f.Write(new byte[pad], 0, pad);
            }
            // The extra sector is the header.
            if (f.Length != (long)(total + 1) * SS) throw new InvalidOperationException("CFB size mismatch");
            return f.ToArray();
        }

        private static uint Tree(List<Node> sorted, int lo, int hi)
        {
            if (lo > hi) return NOSTREAM;
            // Choosing the middle element at each level keeps the sibling tree balanced. The
            // subtree root's Id is returned as the link.
            int mid = (lo + hi) / 2;
            Node n = sorted[mid];
            n.Left = Tree(sorted, lo, mid - 1);
            n.Right = Tree(sorted, mid + 1, hi);
            return (uint)n.Id;
        }
        private static void Put16(byte[] b, int o, int v) { b[o] = (byte)v; b[o + 1] = (byte)(v >> 8); }
        private static void Put32(byte[] b, int o, uint v) { BitConverter.GetBytes(v).CopyTo(b, o); }
    }
}

/*
 * Reads the compound file format (OLE structured storage) that CfbWriter writes. Streams and
 * storages are found by name anywhere in the tree, nearest the root first, ignoring case; a
 * stream is read through its Chain of regular or mini sectors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Alsarex.Shared
{
    internal sealed class CompoundFile : IDisposable
    {
        /// <summary>
        /// The eight-byte signature at the start of every compound file; IsCompoundFile compares
        /// the header to it.
        /// </summary>
        private static readonly byte[] Signature = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
        /// <summary>
        /// ENDOFCHAIN and NOSTREAM end a sector chain in Follow.
        /// </summary>
        private const uint ENDOFCHAIN = 0xFFFFFFFE;
        private const uint NOSTREAM = 0xFFFFFFFF;

        private sealed class Entry
        {
            public string Name;
            public int Type;        // 1 storage, 2 stream, 5 root
            /// <summary>
            /// Left, Right and Child are directory-entry indexes that form each storage's tree of
            /// children. Start is the first sector of the entry's chain.
            /// </summary>
            public uint Left, Right, Child, Start;
            public long Size;
        }

        /// <summary>
        /// One stream's sectors, in order. Read clips at the end of the stream.
        /// </summary>
        public sealed class Chain
        {
            private readonly CompoundFile owner;
            private readonly List<uint> sectors;
            private readonly bool mini;
            public readonly long Length;

            internal Chain(CompoundFile owner, List<uint> sectors, bool mini, long length)
            {
                this.owner = owner; this.sectors = sectors; this.mini = mini; Length = length;
            }

            public byte[] Read(long offset, int count)
            {
                // Out-of-range offsets and non-positive counts give an empty array. A count past
                // the end is clipped to Length - offset.
                if (offset < 0 || offset >= Length || count <= 0) return new byte[0];
                int n = (int)Math.Min(count, Length - offset);
                byte[] result = new byte[n];
                int size = mini ? owner.miniSize : owner.sectorSize;
                int done = 0;
                while (done < n)
                {
                    long pos = offset + done;
                    // Example: with 512-byte sectors, offset 600 falls in the chain's second
                    // sector (index 1) at byte 88. At most 424 bytes come from that sector before
                    // the next one is used.
                    int index = (int)(pos / size), inner = (int)(pos % size);
                    if (index >= sectors.Count) throw new EndOfStreamException("compound file: chain too short");
                    int take = Math.Min(size - inner, n - done);
                    // Mini sectors are read from the mini stream at sector * 64. Regular sector N
                    // is at file offset (N + 1) * sectorSize, because the header fills the first
                    // sector-sized block.
                    byte[] part = mini
                        ? owner.miniStream.Read((long)sectors[index] * size + inner, take)
                        : FastCheck.ReadAt(owner.fs, ((long)sectors[index] + 1) * size + inner, take);
                    if (part.Length < take) throw new EndOfStreamException("compound file: sector beyond the end");
                    Buffer.BlockCopy(part, 0, result, done, take);
                    done += take;
                }
                return result;
            }
        }

        private readonly FileStream fs;
        private readonly int sectorSize, miniSize;
        private readonly uint miniCutoff;
        private readonly List<uint> fat = new List<uint>();
        private readonly List<uint> miniFat = new List<uint>();
        private readonly List<Entry> entries = new List<Entry>();
        private Chain miniStream;

        public static bool IsCompoundFile(byte[] header)
        {
            if (header == null || header.Length < 8) return false;
            for (int i = 0; i < 8; i++) if (header[i] != Signature[i]) return false;
            return true;
        }

        public CompoundFile(string fileName)
        {
            fs = QuietFile.OpenRead(fileName, 4096, FileOptions.RandomAccess);
            try
            {
                byte[] h = FastCheck.ReadAt(fs, 0, 512);
                if (h.Length < 512 || !IsCompoundFile(h)) throw new InvalidDataException("not a compound file");
                // Only shift 9 or 12 (512- or 4096-byte sectors) with mini shift 6 (64-byte mini
                // sectors) is accepted.
                int shift = FastCheck.U16(h, 0x1E), miniShift = FastCheck.U16(h, 0x20);
                if (shift != 9 && shift != 12 || miniShift != 6) throw new InvalidDataException("compound file: bad sector size");
                sectorSize = 1 << shift;
                miniSize = 1 << miniShift;
                // Streams smaller than this size are stored in mini sectors (see OpenStream).
                miniCutoff = FastCheck.U32(h, 0x38);
                // Any sector number at or above this bound is treated as no sector, which also
                // drops the special marker values.
                long maxSectors = fs.Length / sectorSize + 1;

                // The first 109 FAT sector numbers are in the header; the rest in DIFAT sectors.
                List<uint> fatSectors = new List<uint>();
                for (int i = 0; i < 109; i++)
                {
                    uint s = FastCheck.U32(h, 0x4C + i * 4);
                    if (s < maxSectors) fatSectors.Add(s);
                }
                uint difat = FastCheck.U32(h, 0x44);
                // guard limits the DIFAT walk to maxSectors steps, so a DIFAT chain that loops
                // back still ends.
                for (int guard = 0; difat < maxSectors && guard < maxSectors; guard++)
                {
                    byte[] d = Sector(difat);
                    // Each DIFAT sector holds sectorSize/4 - 1 FAT sector numbers. Its last four
                    // bytes give the next DIFAT sector.
                    for (int i = 0; i < sectorSize / 4 - 1; i++)
                    {
                        uint s = FastCheck.U32(d, i * 4);
                        if (s < maxSectors) fatSectors.Add(s);
                    }
                    difat = FastCheck.U32(d, sectorSize - 4);
                }
                foreach (uint s in fatSectors)
                {
                    byte[] d = Sector(s);
                    // fat joins every FAT sector into one table; indexing it by a sector number
                    // gives the next sector in that chain.
                    for (int i = 0; i < sectorSize / 4; i++) fat.Add(FastCheck.U32(d, i * 4));
                }

                List<uint> dirChain = Follow(FastCheck.U32(h, 0x30), fat);
                // The directory length counts whole sectors, so unused 128-byte slots at the end
                // are read as entries too.
                Chain dir = new Chain(this, dirChain, false, (long)dirChain.Count * sectorSize);
                for (long off = 0; off + 128 <= dir.Length; off += 128)
                {
                    byte[] e = dir.Read(off, 128);
                    // The stored name length counts bytes, including the two-byte terminator, and
                    // is capped at 64. Example: "Root Entry" is stored as 22, and the first 20
                    // bytes give its 10 characters.
                    int nameLen = Math.Min(FastCheck.U16(e, 0x40), 64);
                    entries.Add(new Entry
                    {
                        Name = nameLen >= 2 ? Encoding.Unicode.GetString(e, 0, nameLen - 2) : "",
                        Type = e[0x42],
                        Left = FastCheck.U32(e, 0x44),
                        Right = FastCheck.U32(e, 0x48),
                        Child = FastCheck.U32(e, 0x4C),
                        Start = FastCheck.U32(e, 0x74),
                        Size = shift == 9 ? FastCheck.U32(e, 0x78) : (long)FastCheck.U64(e, 0x78),
                    });
                }
                // Entry 0 must be the root (type 5), because Find starts from it.
                if (entries.Count == 0 || entries[0].Type != 5) throw new InvalidDataException("compound file: no root entry");

                List<uint> miniFatChain = Follow(FastCheck.U32(h, 0x3C), fat);
                foreach (uint s in miniFatChain)
                {
                    byte[] d = Sector(s);
                    for (int i = 0; i < sectorSize / 4; i++) miniFat.Add(FastCheck.U32(d, i * 4));
                }
                Entry root = entries[0];
                // The mini stream is the root entry's chain of regular sectors, root.Size bytes
                // long.
                miniStream = new Chain(this, Follow(root.Start, fat), false, root.Size);
            }
            catch
            {
                fs.Dispose();
                throw;
            }
        }

        private byte[] Sector(uint id)
        {
            byte[] b = FastCheck.ReadAt(fs, ((long)id + 1) * sectorSize, sectorSize);
            if (b.Length < sectorSize) throw new EndOfStreamException("compound file: sector beyond the end");
            return b;
        }

        private static List<uint> Follow(uint start, List<uint> table)
        {
            List<uint> chain = new List<uint>();
            uint s = start;
            while (s != ENDOFCHAIN && s != NOSTREAM)
            {
                // A sector number outside the table, or a chain longer than the table, means a
                // broken or looping chain. Example: with 10 FAT entries, a loop 3 → 5 → 3 throws
                // once the chain holds 11 sectors.
                if (s >= table.Count || chain.Count > table.Count) throw new InvalidDataException("compound file: broken chain");
                chain.Add(s);
                s = table[(int)s];
            }
            return chain;
        }

        /// <summary>
        /// The entry of that name, searched level by level from the root.
        /// </summary>
        private Entry Find(string name)
        {
            // The search is breadth-first over storages, so a match in a shallower storage wins
            // over a deeper one with the same name.
            Queue<uint> storages = new Queue<uint>();
            storages.Enqueue(0);
            HashSet<uint> seen = new HashSet<uint>();
            while (storages.Count > 0)
            {
                uint st = storages.Dequeue();
                List<uint> children = new List<uint>();
                Stack<uint> walk = new Stack<uint>();
                walk.Push(entries[(int)st].Child);
                // Within one storage, the Left/Right tree is walked with a stack. Ids past the
                // entry list, such as NOSTREAM, are skipped, and seen stops cycles and repeated
                // visits.
                while (walk.Count > 0)
                {
                    uint id = walk.Pop();
                    if (id >= entries.Count || !seen.Add(id)) continue;
                    children.Add(id);
                    walk.Push(entries[(int)id].Left);
                    walk.Push(entries[(int)id].Right);
                }
                // All names at this level are checked, ignoring case, before any child storage is
                // queued. Only storages (type 1) are searched further.
                foreach (uint id in children)
                    if (string.Equals(entries[(int)id].Name, name, StringComparison.OrdinalIgnoreCase)) return entries[(int)id];
                foreach (uint id in children)
                    if (entries[(int)id].Type == 1) storages.Enqueue(id);
            }
            return null;
        }

        public bool Exists(string name)
        {
            return Find(name) != null;
        }

        /// <summary>
        /// The stream of that name, or null when there is no such stream.
        /// </summary>
        public Chain OpenStream(string name)
        {
            Entry e = Find(name);
            // A storage with that name gives null here, even though Exists returns true for it.
            if (e == null || e.Type != 2) return null;
            // Example: with a cutoff of 4096, a 1,000-byte stream is read through the mini FAT in
            // 64-byte mini sectors, and a 5,000-byte stream through the FAT.
            bool mini = e.Size < miniCutoff;
            return new Chain(this, Follow(e.Start, mini ? miniFat : fat), mini, e.Size);
        }

        /// <summary>
        /// At most maxBytes of the stream; null when there is no such stream.
        /// </summary>
        public byte[] ReadStream(string name, int maxBytes)
        {
            Chain c = OpenStream(name);
            return c == null ? null : c.Read(0, maxBytes);
        }

        public void Dispose()
        {
            // Closes the file; any Chain taken from this object can no longer be read.
            fs.Dispose();
        }
    }
}

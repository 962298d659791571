/*
 * Decides whether a 7z, RAR or OpenDocument file is password-protected by parsing only its
 * headers, and rejects a file whose signature or checksums contradict the declared kind. Check
 * opens the file and dispatches on the kind. Each format path returns a two-element string array:
 * "-1" means protected, "-2" means not protected, and "-7" comes with a localized message for a
 * mismatch. The 7z path verifies CRCs and walks the tagged header through SzReader, peeling off up
 * to four encoded-header layers and decompressing only unencrypted ones. RAR paths walk blocks
 * from the signature onward, the ODF path reads the zip manifest, and malformed or oversized
 * structures raise InvalidDataException instead of returning a result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Alsarex.Shared;

namespace FilePw
{
	/// <summary>7z, RAR, ODF のヘッダー検査。OpenArchive を使わない軽い判定</summary>
	internal static class FormatCheck
	{
		/// <summary>
		/// These kind strings are the only values IsKind accepts and Check dispatches on; any other
		/// string makes Check return null.
		/// </summary>
		public const string KIND_7Z = "SEVENZIP";
		public const string KIND_RAR = "RAR";
		public const string KIND_ODF = "ODF";

		private static readonly byte[] Sig7z = { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C };
		private static readonly byte[] SigRar4 = { (byte) 'R', (byte) 'a', (byte) 'r', 0x21, 0x1A, 0x07, 0x00 };
		private static readonly byte[] SigRar5 = { (byte) 'R', (byte) 'a', (byte) 'r', 0x21, 0x1A, 0x07, 0x01, 0x00 };
		/// <summary>
		/// 64L &lt;&lt; 20 is 64 MiB, the cap on any 7z header buffer read or decoded into memory.
		/// </summary>
		private const long MAX_HEADER = 64L << 20;

		/// <summary>
		/// The fixed 7z start header is 32 bytes; the next-header offset and every PackPos are
		/// counted from its end.
		/// </summary>
		private const int SIGSIZE7Z = 32;
		private const uint AES_ID = 0x06F10701;

		/// <summary>
		/// Property IDs that tag each section of the 7z header; the parsers compare one byte from
		/// SzReader against them.
		/// </summary>
		private const byte kEnd = 0x00;
		private const byte kHeader = 0x01;
		private const byte kArchiveProperties = 0x02;
		private const byte kAdditionalStreamsInfo = 0x03;
		private const byte kMainStreamsInfo = 0x04;
		private const byte kFilesInfo = 0x05;
		private const byte kPackInfo = 0x06;
		private const byte kUnpackInfo = 0x07;
		private const byte kSubStreamsInfo = 0x08;
		private const byte kSize = 0x09;
		private const byte kCRC = 0x0A;
		private const byte kFolder = 0x0B;
		private const byte kCodersUnPackSize = 0x0C;
		private const byte kNumUnPackStream = 0x0D;
		private const byte kEncodedHeader = 0x17;

		/// <summary>対話での明示指定を検証する</summary>
		public static bool IsKind(string kind)
		{
			return kind == KIND_7Z || kind == KIND_RAR || kind == KIND_ODF;
		}

		private static string[] Protect()
		{
			return new string[] { FPMain.RET_PROTECT.ToString(), "" };
		}

		private static string[] Unprotect()
		{
			return new string[] { FPMain.RET_UNPROTECT.ToString(), "" };
		}

		/// <summary>宣言と実体が違うので受け付けない</summary>
		private static string[] BadFile(string kind)
		{
			// Any kind other than 7z or RAR gets the ODF message.
			string res = kind == KIND_7Z ? "CLS_ALL_MSG_NOT7Z"
				: (kind == KIND_RAR ? "CLS_ALL_MSG_NOTRAR" : "CLS_ALL_MSG_NOTODF");
			return new string[] { FPMain.RET_BAD_FILE.ToString(), MultiCommon.CultureControl.GetResString(res) };
		}

		/// <summary>先頭と宣言が違うファイルをなりすましと見て拾わない</summary>
		public static string[] Check(string fileName, string kind)
		{
			// Every check reads at computed offsets, so the stream is opened for random access;
			// the using block closes it even when a format path throws.
			using (FileStream fs = QuietFile.OpenRead(fileName, 4096, FileOptions.RandomAccess))
			{
				switch (kind)
				{
					case KIND_7Z: return Check7z(fs);
					case KIND_RAR: return CheckRar(fs);
					case KIND_ODF: return CheckOdf(fs);
				}
			}
			// Reached only for a kind outside the three constants, after the file has already been
			// opened and closed.
			return null;
		}

		// 7-Zip
		private static string[] Check7z(Stream fs)
		{
			byte[] start = FastCheck.ReadAt(fs, 0, 32);
			if (start.Length < 32 || !StartsWith(start, Sig7z)) return BadFile(KIND_7Z);
			// The start-header CRC covers the 20 bytes at offset 12 (next-header offset, length
			// and CRC) and is stored at offset 8.
			if (Crc32(start, 12, 20) != FastCheck.U32(start, 8)) return BadFile(KIND_7Z);
			ulong hOff = FastCheck.U64(start, 12);
			ulong hLen = FastCheck.U64(start, 20);
			uint hCrc = FastCheck.U32(start, 28);
			// A zero-length next header means the archive lists no streams, so nothing can be
			// encrypted.
			if (hLen == 0) return Unprotect();
			// The header must lie inside the file: for example, hOff 100 and hLen 50 need at least
			// 32 + 100 + 50 = 182 bytes.
			if (hOff > (ulong) fs.Length || SIGSIZE7Z + hOff + hLen > (ulong) fs.Length) return BadFile(KIND_7Z);
			// This cap is checked before the int casts below, so they cannot wrap.
			if (hLen > MAX_HEADER) throw new InvalidDataException("7z: header too large");
			byte[] h = FastCheck.ReadAt(fs, SIGSIZE7Z + (long) hOff, (int) hLen);
			if (h.Length != (int) hLen || Crc32(h, 0, h.Length) != hCrc) return BadFile(KIND_7Z);
			// Each pass parses one header buffer. An encoded header is decoded into the next
			// buffer and parsed again, with at most four layers allowed.
			for (int depth = 0; depth < 4; depth++)
			{
				SzReader r = new SzReader(h);
				byte t = r.Byte();
				if (t == kHeader)
				{
					// A plain header is final: the result depends only on whether any folder it
					// lists uses an AES_ID coder.
					return HasAes(ReadHeaderFolders(r)) ? Protect() : Unprotect();
				}
				if (t != kEncodedHeader) return BadFile(KIND_7Z);
				SzStreams s = ReadStreamsInfo(r);
				if (HasAes(s.Folders)) return Protect();		// 暗号は層だから復号しない
				// Only an encoded header packed as one folder with a known pack size can be
				// decoded here.
				if (s.Folders.Count != 1 || s.PackSizes.Count < 1) throw new InvalidDataException("7z: EncodedHeader");
				SzFolder f = s.Folders[0];
				long packPos = SIGSIZE7Z + (long) s.PackPos;
				if (s.PackSizes[0] > (ulong) MAX_HEADER || f.UnpackSize > (ulong) MAX_HEADER)
					throw new InvalidDataException("7z: header too large");
				byte[] packed = FastCheck.ReadAt(fs, packPos, (int) s.PackSizes[0]);
				if (packed.Length != (int) s.PackSizes[0]) return BadFile(KIND_7Z);
				h = DecodeFolder(f, packed);
				// The folder CRC comes from the UnpackInfo digests; when that digest is undefined,
				// the decoded header is not checked.
				if (f.Crc.HasValue && Crc32(h, 0, h.Length) != f.Crc.Value)
					throw new InvalidDataException("7z: header CRC");
			}
			throw new InvalidDataException("7z: header");
		}

		/// <summary>
		/// Every coder of every folder is scanned, so one encrypted stream anywhere marks the whole
		/// archive as protected.
		/// </summary>
		private static bool HasAes(List<SzFolder> folders)
		{
			foreach (SzFolder f in folders)
				foreach (SzCoder c in f.Coders)
					if (c.Id == AES_ID) return true;
			return false;
		}

		/// <summary>Headerの直下にMainStreamsInfoかFilesInfoがある構造があり、AdditionalStreamsを跨がなくてはならない</summary>
		private static List<SzFolder> ReadHeaderFolders(SzReader r)
		{
			// Sections must appear in this fixed order; a tag out of order falls through to the
			// final test and throws.
			List<SzFolder> list = new List<SzFolder>();
			byte t = r.Byte();
			if (t == kArchiveProperties)
			{
				while (r.Byte() != 0) r.Skip(r.Number());
				t = r.Byte();
			}
			if (t == kAdditionalStreamsInfo)
			{
				list.AddRange(ReadStreamsInfo(r).Folders);
				t = r.Byte();
			}
			if (t == kMainStreamsInfo)
			{
				list.AddRange(ReadStreamsInfo(r).Folders);
				t = r.Byte();
			}
			// The FilesInfo body is never parsed, because the folders alone decide encryption.
			if (t != kFilesInfo && t != kEnd) throw new InvalidDataException("7z: Header");
			return list;
		}

		/// <summary>StreamsInfo。暗号の鍵を計算しないので派生鍵の素材は捨てる</summary>
		private static SzStreams ReadStreamsInfo(SzReader r)
		{
			SzStreams s = new SzStreams();
			byte t = r.Byte();
			if (t == kPackInfo)
			{
				s.PackPos = r.Number();
				ulong n = r.Number();
				// Counts over a million are treated as corrupt, which bounds the loops and
				// allocations that follow.
				if (n > 1000000UL) throw new InvalidDataException("7z: PackInfo");
				t = r.Byte();
				if (t == kSize)
				{
					// PackSizes stays empty when the size list is absent; Check7z then throws for
					// an encoded header.
					for (ulong i = 0; i < n; i++) s.PackSizes.Add(r.Number());
					t = r.Byte();
				}
				if (t == kCRC) { ReadDigests(r, (int) n); t = r.Byte(); }
				if (t != kEnd) throw new InvalidDataException("7z: PackInfo end");
				t = r.Byte();
			}
			if (t == kUnpackInfo)
			{
				if (r.Byte() != kFolder) throw new InvalidDataException("7z: kFolder");
				ulong n = r.Number();
				if (n > 1000000UL) throw new InvalidDataException("7z: NumFolders");
				// Only inline folder data, marked by a zero byte, is accepted.
				if (r.Byte() != 0) throw new InvalidDataException("7z: External");
				for (ulong i = 0; i < n; i++) s.Folders.Add(ReadFolder(r));
				if (r.Byte() != kCodersUnPackSize) throw new InvalidDataException("7z: kCodersUnPackSize");
				// For example, if output 0 of a two-output folder feeds another coder (BoundOut
				// holds 0), UnpackSize becomes OutSizes[1].
				foreach (SzFolder f in s.Folders)
				{
					for (int i = 0; i < f.NumOutTotal; i++) f.OutSizes.Add(r.Number());
					// 暗号も圧縮も束ねずに積まれていない出力が出力すべてのサイズ
					for (int i = 0; i < f.NumOutTotal; i++)
						if (!f.BoundOut.Contains(i)) { f.UnpackSize = f.OutSizes[i]; break; }
				}
				t = r.Byte();
				if (t == kCRC)
				{
					uint?[] cs = ReadDigests(r, s.Folders.Count);
					for (int i = 0; i < s.Folders.Count; i++) s.Folders[i].Crc = cs[i];
					t = r.Byte();
				}
				if (t != kEnd) throw new InvalidDataException("7z: UnPackInfo end");
				t = r.Byte();
			}
			if (t == kSubStreamsInfo)
			{
				// UnPackSize以外は暗号の検出に要らない
				List<ulong> counts = new List<ulong>();
				// Each folder defaults to one substream unless a NumUnPackStream list overrides
				// it.
				foreach (SzFolder f in s.Folders) counts.Add(1);
				t = r.Byte();
				if (t == kNumUnPackStream)
				{
					for (int i = 0; i < s.Folders.Count; i++) counts[i] = r.Number();
					t = r.Byte();
				}
				if (t == kSize)
				{
					foreach (ulong c in counts)
						for (ulong i = 1; i < c; i++) r.Number();
					t = r.Byte();
				}
				if (t == kCRC)
				{
					int n = 0;
					for (int i = 0; i < s.Folders.Count; i++)
						if (counts[i] != 1 || !s.Folders[i].Crc.HasValue) n += (int) counts[i];
					ReadDigests(r, n);
					t = r.Byte();
				}
				if (t != kEnd) throw new InvalidDataException("7z: SubStreamsInfo end");
				t = r.Byte();
			}
			if (t != kEnd) throw new InvalidDataException("7z: StreamsInfo end");
			return s;
		}

		private static SzFolder ReadFolder(SzReader r)
		{
			SzFolder f = new SzFolder();
			ulong numCoders = r.Number();
			// A folder must hold between 1 and 64 coders.
			if (numCoders == 0 || numCoders > 64) throw new InvalidDataException("7z: NumCoders");
			int numIn = 0;
			for (ulong i = 0; i < numCoders; i++)
			{
				byte flags = r.Byte();
				// In the flag byte, the low nibble is the ID length, 0x10 announces explicit
				// stream counts and 0x20 announces properties; 0x80 is rejected.
				if ((flags & 0x80) != 0) throw new InvalidDataException("7z: alternative methods");
				int idSize = flags & 0xF;
				if (idSize > 8) throw new InvalidDataException("7z: CodecId");
				SzCoder c = new SzCoder();
				uint id = 0;
				// ID bytes are read big-endian: the bytes 03 01 01 give 0x030101.
				for (int j = 0; j < idSize; j++) id = (id << 8) | r.Byte();
				c.Id = id;
				if ((flags & 0x10) != 0)
				{
					c.NumIn = (int) r.Number();
					c.NumOut = (int) r.Number();
					if (c.NumIn > 64 || c.NumOut > 64) throw new InvalidDataException("7z: streams");
				}
				if ((flags & 0x20) != 0) c.Props = r.Bytes((int) r.Number());
				f.Coders.Add(c);
				numIn += c.NumIn;
				f.NumOutTotal += c.NumOut;
			}
			// Every output except the final one is bound to some input, so a folder has
			// NumOutTotal - 1 bind pairs. For each pair, the input index is discarded and the
			// output index is recorded.
			int numBind = f.NumOutTotal - 1;
			for (int i = 0; i < numBind; i++) { r.Number(); f.BoundOut.Add((int) r.Number()); }
			// Inputs that are not bound are pack streams. A single one needs no index, while
			// several list indices, which are skipped here.
			int numPacked = numIn - numBind;
			if (numPacked < 1) throw new InvalidDataException("7z: NumPackedStreams");
			if (numPacked > 1)
				for (int i = 0; i < numPacked; i++) r.Number();
			return f;
		}

		/// <summary>すべて定義かどうかと値</summary>
		private static uint?[] ReadDigests(SzReader r, int n)
		{
			bool[] d = new bool[n];
			// A nonzero all-defined byte marks every digest as present. Otherwise a bitmap
			// follows, most significant bit first: for n = 3, a bitmap byte of 0xA0 defines
			// digests 0 and 2.
			if (r.Byte() != 0) { for (int i = 0; i < n; i++) d[i] = true; }
			else
			{
				int b = 0, v = 0;
				for (int i = 0; i < n; i++)
				{
					if (b == 0) { v = r.Byte(); b = 0x80; }
					d[i] = (v & b) != 0;
					b >>= 1;
				}
			}
			uint?[] o = new uint?[n];
			for (int i = 0; i < n; i++)
				if (d[i]) o[i] = r.UInt32();
			return o;
		}

		private static byte[] DecodeFolder(SzFolder f, byte[] packed)
		{
			// Only single-coder folders are decoded; a header that needs a coder chain throws.
			if (f.Coders.Count != 1) throw new InvalidDataException("7z: header coders");
			SzCoder c = f.Coders[0];
			// Check7z already capped UnpackSize at MAX_HEADER, so this cast fits in an int.
			int n = (int) f.UnpackSize;
			switch (c.Id)
			{
				case 0x00: { if (packed.Length < n) throw new InvalidDataException("7z: Copy"); byte[] o = new byte[n]; Buffer.BlockCopy(packed, 0, o, 0, n); return o; }
				case 0x030101: return Lzma.DecodeLzma(c.Props, packed, n);
				case 0x21: return Lzma.DecodeLzma2(packed, n);
			}
			throw new InvalidDataException("7z: header coder " + c.Id.ToString("X"));
		}

		// RAR
		private static string[] CheckRar(Stream fs)
		{
			byte[] head = FastCheck.ReadAt(fs, 0, 8);
			// The eight-byte signature is tried before the seven-byte one, and a file matching
			// neither is not RAR.
			if (head.Length >= 8 && StartsWith(head, SigRar5)) return CheckRar5(fs);
			if (head.Length >= 7 && StartsWith(head, SigRar4)) return CheckRar4(fs);
			return BadFile(KIND_RAR);
		}

		private static string[] CheckRar5(Stream fs)
		{
			// Blocks start after the eight-byte signature. Each block is a four-byte CRC, a vint
			// header size, the header itself and then dsize data bytes.
			long p = 8;
			long len = fs.Length;
			bool loop = false;
			for (int i = 0; i < 1000 * 1000 * 10 && p < len; i++)
			{
				byte[] b = FastCheck.ReadAt(fs, p, 8);
				// Fewer than 5 remaining bytes cannot hold a CRC plus a size, so the walk stops.
				if (b.Length < 5) break;
				int q = 4;
				ulong size = Vint(b, ref q);
				// 2 << 20 is 2 MiB; a zero or larger header size rejects the file.
				if (size == 0 || size > 2 << 20) return BadFile(KIND_RAR);
				long start = p + q;
				byte[] h = FastCheck.ReadAt(fs, start, (int) size);
				if (h.Length != (int) size) return BadFile(KIND_RAR);
				byte[] tmp = FastCheck.ReadAt(fs, p + 4, q - 4 + (int) size);
				// The CRC covers the size vint and the header together: q - 4 + size bytes
				// starting at p + 4.
				if (Crc32(tmp, 0, tmp.Length) != FastCheck.U32(b, 0)) return BadFile(KIND_RAR);
				int x = 0;
				ulong type = Vint(h, ref x);
				ulong flags = Vint(h, ref x);
				// Flag bit 0 announces an extra-area size and bit 1 a data size; an absent field
				// counts as zero.
				ulong extra = (flags & 1) != 0 ? Vint(h, ref x) : 0;
				ulong dsize = (flags & 2) != 0 ? Vint(h, ref x) : 0;
				switch (type)
				{
					case 4:		// 暗号化ヘッダー
						return Protect();
					case 2:
						// Seeing a type 2 block lets a walk that ends without an end block still
						// report the file as not protected.
						loop = true;
						if (extra > 0)
						{
							if (extra > size) return BadFile(KIND_RAR);
							// The extra area is the last extra bytes of the header. Each record is
							// a size vint and then a type vint, and the size counts from just
							// after the size vint.
							for (int q0 = (int) (size - extra); q0 < h.Length; )
							{
								ulong sz = Vint(h, ref q0);
								int end = q0 + (int) sz;
								if (sz == 0 || end > h.Length) return BadFile(KIND_RAR);
								if (Vint(h, ref q0) == 1) return Protect();		// 暗号ヘッダーのサブブロック
								q0 = end;
							}
						}
						break;
					case 5:		// 末端
						return Unprotect();
				}
				// For example, q = 6, size 30 and dsize 1000 move p forward by 1036 to the next
				// block.
				p += (long) q + (long) size + (long) dsize;
			}
			return loop ? Unprotect() : BadFile(KIND_RAR);
		}

		private static string[] CheckRar4(Stream fs)
		{
			// Each RAR4 block begins with a seven-byte header: type at offset 2, 16-bit flags at 3
			// and 16-bit size at 5. The extra 32 bytes read here reach the optional size fields.
			long p = 7;
			long len = fs.Length;
			bool loop = false;
			for (int i = 0; i < 1000 * 1000 * 10 && p + 7 <= len; i++)
			{
				byte[] b = FastCheck.ReadAt(fs, p, 7 + 32);
				if (b.Length < 7) break;
				int type = b[2];
				int flags = FastCheck.U16(b, 3);
				int size = FastCheck.U16(b, 5);
				if (size < 7) return BadFile(KIND_RAR);
				long extra = 0;
				// Flag 0x8000 adds a 32-bit data size at offset 7, which is skipped together with
				// the block.
				if ((flags & 0x8000) != 0)
				{
					if (b.Length < 11) return BadFile(KIND_RAR);
					extra = FastCheck.U32(b, 7);
				}
				switch (type)
				{
					case 0x73:		// Archive
						if ((flags & 0x80) != 0) return Protect();		// ブロック自体の暗号化
						break;
					case 0x74:		// File
						loop = true;
						if ((flags & 0x04) != 0) return Protect();
						// Flag 0x100 supplies the high 32 bits of the data size at offset 32; for
						// example, low 0x10 and high 1 give 0x100000010.
						if ((flags & 0x100) != 0 && b.Length >= 7 + 29)
							extra |= (long) FastCheck.U32(b, 7 + 25) << 32;
						break;
					case 0x7A:		// Service ブロック
						if ((flags & 0x100) != 0 && b.Length >= 7 + 29)
							extra |= (long) FastCheck.U32(b, 7 + 25) << 32;
						break;
					case 0x7B:		// 末端
						return Unprotect();
				}
				p += size + extra;
			}
			return loop ? Unprotect() : BadFile(KIND_RAR);
		}

		/// <summary>
		/// Little-endian base-128: each byte adds seven bits and a set high bit means more bytes
		/// follow, so 0x81 0x01 gives 1 + (1 &lt;&lt; 7) = 129. Running off the array, or ten bytes
		/// without a stop byte, throws.
		/// </summary>
		private static ulong Vint(byte[] b, ref int p)
		{
			ulong v = 0;
			for (int i = 0; i < 64; i += 7)
			{
				if (p >= b.Length) throw new InvalidDataException("RAR: vint");
				byte c = b[p++];
				v |= ((ulong) (c & 0x7F)) << i;
				if ((c & 0x80) == 0) return v;
			}
			throw new InvalidDataException("RAR: vint");
		}

		// OpenDocument
		private static string[] CheckOdf(Stream fs)
		{
			byte[] head = FastCheck.ReadAt(fs, 0, 4);
			if (head.Length < 4 || head[0] != (byte) 'P' || head[1] != (byte) 'K') return BadFile(KIND_ODF);
			ZipArchive za;
			// leaveOpen keeps fs owned by Check's using block. A body that is not a zip maps to
			// BadFile, while other exceptions propagate.
			try { za = new ZipArchive(fs, ZipArchiveMode.Read, true); }
			catch (InvalidDataException) { return BadFile(KIND_ODF); }
			using (za)
			{
				ZipArchiveEntry manifest = null;
				foreach (ZipArchiveEntry e in za.Entries)
					if (e.FullName.Equals("META-INF/manifest.xml", StringComparison.OrdinalIgnoreCase)) manifest = e;
				if (manifest == null) return BadFile(KIND_ODF);
				// The uncompressed manifest length is capped at 16 MiB before the whole manifest
				// is read into a string.
				if (manifest.Length > 16 << 20) throw new InvalidDataException("ODF: manifest too large");
				string xml;
				using (Stream s = manifest.Open())
				using (StreamReader r = new StreamReader(s, Encoding.UTF8, true))
					xml = r.ReadToEnd();
				// An encryption-data element, with any namespace prefix or none, marks the file as
				// protected.
				if (xml.IndexOf(":encryption-data", StringComparison.Ordinal) >= 0
					|| xml.IndexOf("<encryption-data", StringComparison.Ordinal) >= 0) return Protect();
				return Unprotect();
			}
		}

		// 共通
		private static bool StartsWith(byte[] b, byte[] sig)
		{
			if (b.Length < sig.Length) return false;
			for (int i = 0; i < sig.Length; i++) if (b[i] != sig[i]) return false;
			return true;
		}

		/// <summary>
		/// Lookup table for reflected CRC-32 with polynomial 0xEDB88320, the checksum that the 7z
		/// and RAR5 headers store.
		/// </summary>
		private static readonly uint[] CrcTable = MakeCrcTable();

		private static uint[] MakeCrcTable()
		{
			uint[] t = new uint[256];
			for (uint i = 0; i < 256; i++)
			{
				uint c = i;
				for (int j = 0; j < 8; j++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
				t[i] = c;
			}
			return t;
		}

		internal static uint Crc32(byte[] b, int off, int len)
		{
			uint c = 0xFFFFFFFF;
			// The range off to off + len must lie inside b; the register starts at all ones and is
			// inverted at the end.
			for (int i = off; i < off + len; i++) c = CrcTable[(int) (c ^ b[i]) & 0xFF] ^ (c >> 8);
			return c ^ 0xFFFFFFFF;
		}

		/// <summary>7z のコーダー</summary>
		private class SzCoder
		{
			public uint Id;
			public byte[] Props;
			/// <summary>
			/// The defaults of one input and one output apply when flag 0x10 is absent.
			/// </summary>
			public int NumIn = 1;
			public int NumOut = 1;
		}

		private class SzFolder
		{
			public List<SzCoder> Coders = new List<SzCoder>();
			public int NumOutTotal;
			public List<ulong> OutSizes = new List<ulong>();
			/// <summary>
			/// Holds the output indices consumed by bind pairs; the index not listed is the
			/// folder's final output.
			/// </summary>
			public List<int> BoundOut = new List<int>();
			public ulong UnpackSize;		// 暗号も圧縮もかかっていない出力のサイズ
			public uint? Crc;
		}

		private class SzStreams
		{
			public ulong PackPos;
			public List<ulong> PackSizes = new List<ulong>();
			public List<SzFolder> Folders = new List<SzFolder>();
		}

		private sealed class SzReader
		{
			/// <summary>
			/// A cursor over one header buffer: every read is bounds-checked, so a truncated header
			/// throws instead of returning partial data.
			/// </summary>
			private readonly byte[] b;
			private int p;

			public SzReader(byte[] data)
			{
				b = data;
			}

			public byte Byte()
			{
				if (p >= b.Length) throw new InvalidDataException("7z: header end");
				return b[p++];
			}

			public byte[] Bytes(int n)
			{
				if (n < 0 || p + n > b.Length) throw new InvalidDataException("7z: header end");
				byte[] o = new byte[n];
				Buffer.BlockCopy(b, p, o, 0, n);
				p += n;
				return o;
			}

			public void Skip(ulong n)
			{
				// The comparison is done in ulong, so a huge length cannot wrap the position.
				if (n > (ulong) (b.Length - p)) throw new InvalidDataException("7z: header end");
				p += (int) n;
			}

			public uint UInt32()
			{
				return FastCheck.U32(Bytes(4), 0);
			}

			/// <summary>
			/// Leading one-bits of the first byte count the little-endian bytes that follow, and
			/// its remaining low bits form the top part. For 0x85 0x10, bit 0x80 is set so 0x10 is
			/// read first; bit 0x40 is clear, so 0x85 &amp; 0x3F = 5 goes into bits 8 and up,
			/// giving 0x510.
			/// </summary>
			public ulong Number()
			{
				byte first = Byte();
				byte mask = 0x80;
				ulong v = 0;
				for (int i = 0; i < 8; i++)
				{
					if ((first & mask) == 0)
					{
						ulong high = (ulong) (first & (mask - 1));
						v |= high << (8 * i);
						return v;
					}
					v |= ((ulong) Byte()) << (8 * i);
					mask >>= 1;
				}
				return v;
			}
		}
	}
}

/*
 * Decodes LZMA and LZMA2 compressed data into a new byte array whose size the caller states in
 * advance. Both public entry points build one Lzma instance that owns the output buffer and all
 * adaptive probability tables. SetProps sizes the literal table, and ResetState returns every
 * probability to the midpoint. InitRange points the range decoder at a slice of input, and Decode
 * fills output up to an absolute end position. LZMA2 repeats InitRange and Decode per chunk on the
 * same output buffer, so matches may reach back into earlier chunks. Any read past the input
 * slice, bad distance or oversize length throws InvalidDataException.
 */
using System;
using System.IO;

namespace FilePw
{
    /// <summary>Минимальный LZMA / LZMA2 декомпрессор (только распаковка).</summary>
    sealed class Lzma
    {
        const int kNumStates = 12, kNumPosBitsMax = 4, kNumLenToPosStates = 4;
        const int kEndPosModelIndex = 14, kNumFullDistances = 128, kMatchMinLen = 2;
        /// <summary>
        /// Probabilities are 11-bit fixed point (out of 2048), so 1024 is an even 50/50 start.
        /// </summary>
        const ushort PROB_INIT = 1024;

        sealed class LenDecoder
        {
            /// <summary>
            /// Choice picks among three length ranges. Low and Mid hold one 8-entry bit tree per
            /// position state (16 × 8 = 128), and High holds one shared 256-entry tree for 8 bits.
            /// </summary>
            public readonly ushort[] Choice = new ushort[2], Low = new ushort[128 * 1], Mid = new ushort[128], High = new ushort[256];

            public void Init() { Fill(Choice); Fill(Low); Fill(Mid); Fill(High); }
        }

        /// <summary>
        /// posSlot holds four 64-entry trees chosen by match length; align covers the low 4 bits of
        /// large distances.
        /// </summary>
        readonly ushort[] posSlot = new ushort[256], posDecoders = new ushort[114 + 1], align = new ushort[16];
        /// <summary>
        /// isMatch and isRep0Long are indexed by state × 16 + position state; the other flags are
        /// indexed by state alone.
        /// </summary>
        readonly ushort[] isMatch = new ushort[12 * 16], isRep = new ushort[12], isRepG0 = new ushort[12];
        readonly ushort[] isRepG1 = new ushort[12], isRepG2 = new ushort[12], isRep0Long = new ushort[12 * 16];
        readonly LenDecoder lenDec = new LenDecoder(), repLenDec = new LenDecoder();
        readonly byte[] outBuf;
        int outPos;
        byte[] inBuf; int inPos, inEnd; uint range, code;
        int lc, lp, pb;
        ushort[] literal;
        /// <summary>
        /// state is 0 to 11, and values below 7 mean the previous item was a literal. rep0 to rep3
        /// are the last four distances, each stored minus one.
        /// </summary>
        int state; uint rep0, rep1, rep2, rep3;

        Lzma(int size) { outBuf = new byte[size]; }

        /// <summary>Распаковать LZMA-блок. props = 5 байт свойств.</summary>
        public static byte[] DecodeLzma(byte[] props, byte[] packed, int size)
        {
            if (props == null || props.Length < 5) throw new InvalidDataException("LZMA: props");
            var l = new Lzma(size);
            l.SetProps(props[0]);
            l.ResetState();
            // Only the first props byte is read, and the whole packed array is one range-coded
            // stream.
            l.InitRange(packed, 0, packed.Length);
            l.Decode(size);
            if (l.outPos != size) throw new InvalidDataException("LZMA: size");
            return l.outBuf;
        }

        /// <summary>Распаковать блок LZMA2 (последовательность чанков) в буфер нужного размера.</summary>
        public static byte[] DecodeLzma2(byte[] packed, int size)
        {
            var l = new Lzma(size);
            int p = 0;
            bool propsNeeded = true;
            // p walks the chunk headers; the loop ends at a zero control byte or once size bytes
            // are produced.
            while (l.outPos < size)
            {
                if (p >= packed.Length) throw new InvalidDataException("LZMA2: end");
                int control = packed[p++];
                if (control == 0) break;                      // конец
                if (control == 1 || control == 2)
                { // несжатый чанк
                    if (p + 2 > packed.Length) throw new InvalidDataException("LZMA2: chunk");
                    // Sizes are stored big-endian minus one, so bytes 00 FF give 256.
                    int sz = ((packed[p] << 8) | packed[p + 1]) + 1;
                    p += 2;
                    if (p + sz > packed.Length || l.outPos + sz > size) throw new InvalidDataException("LZMA2: copy");
                    Buffer.BlockCopy(packed, p, l.outBuf, l.outPos, sz);
                    l.outPos += sz;
                    p += sz;
                    // Control 1 marks a dictionary reset, so the next compressed chunk must bring
                    // fresh properties; control 2 keeps them.
                    if (control == 1) propsNeeded = true; // словарь сброшен
                    continue;
                }
                if (control < 0x80) throw new InvalidDataException("LZMA2: control");
                // сжатый чанк LZMA
                if (p + 4 > packed.Length) throw new InvalidDataException("LZMA2: chunk");
                // Unpacked size takes 21 bits: the low five bits of control plus two bytes, plus
                // one. For example, control 0x80 followed by 00 FF gives 256. Packed size is 16
                // bits plus one.
                int unpackSize = (((control & 31) << 16) | (packed[p] << 8) | packed[p + 1]) + 1;
                int packSize = ((packed[p + 2] << 8) | packed[p + 3]) + 1;
                p += 4;
                // Mode 0 keeps state, mode 1 resets it, and modes 2 and 3 read new props and then
                // reset; control 0xE0, for example, gives mode 3.
                int mode = (control >> 5) & 3;
                if (mode >= 2)
                { // новые свойства декодера
                    if (p >= packed.Length) throw new InvalidDataException("LZMA2: props");
                    l.SetProps(packed[p++]);
                    propsNeeded = false;
                }
                else if (propsNeeded) throw new InvalidDataException("LZMA2: props needed");
                // SetProps allocates a fresh literal table, so ResetState must follow it, and
                // every mode that reads props also passes this test.
                if (mode >= 1) l.ResetState();
                if (p + packSize > packed.Length || l.outPos + unpackSize > size) throw new InvalidDataException("LZMA2: chunk size");
                l.InitRange(packed, p, packSize);
                // Decode takes an absolute end, so the chunk stops after exactly unpackSize more
                // bytes; each chunk restarts the range coder on its own slice.
                l.Decode(l.outPos + unpackSize);
                p += packSize;
            }
            if (l.outPos != size) throw new InvalidDataException("LZMA2: size");
            return l.outBuf;
        }

        void SetProps(int b)
        {
            // The byte packs the values as (pb × 5 + lp) × 9 + lc, so it must be below 225. For 93
            // this gives lc = 3, lp = 0 and pb = 2, and the literal table gets 0x300 << 3 = 6144
            // probabilities.
            if (b >= 9 * 5 * 5) throw new InvalidDataException("LZMA: props");
            lc = b % 9; b /= 9;
            lp = b % 5;
            pb = b / 5;
            if (lc + lp > 12) throw new InvalidDataException("LZMA: lc+lp");
            literal = new ushort[0x300 << (lc + lp)];
        }

        void ResetState()
        {
            Fill(literal); Fill(posSlot); Fill(posDecoders); Fill(align);
            Fill(isMatch); Fill(isRep); Fill(isRepG0); Fill(isRepG1); Fill(isRepG2); Fill(isRep0Long);
            lenDec.Init(); repLenDec.Init();
            state = 0; rep0 = rep1 = rep2 = rep3 = 0;
        }

        static void Fill(ushort[] a)
        {
            for (int i = 0; i < a.Length; i++) a[i] = PROB_INIT;
        }

        void InitRange(byte[] b, int off, int len)
        {
            inBuf = b; inPos = off; inEnd = off + len;
            range = 0xFFFFFFFFu; code = 0;
            byte first = InByte();
            for (int i = 0; i < 4; i++) code = (code << 8) | InByte();
            // The first byte of the stream must be zero and the next four load code; code equal to
            // the full range is rejected as corrupt.
            if (first != 0 || code == range) throw new InvalidDataException("LZMA: range");
        }

        byte InByte()
        {
            if (inPos >= inEnd) throw new InvalidDataException("LZMA: input end");
            return inBuf[inPos++];
        }

        void Normalize()
        {
            // Keeps range at or above 2^24 by shifting in one input byte, so the 11-bit
            // probability split keeps its precision.
            if (range < (1u << 24)) { range <<= 8; code = (code << 8) | InByte(); }
        }

        /// <summary>
        /// Decodes numBits equiprobable bits without a model, most significant first.
        /// </summary>
        uint DecodeDirectBits(int numBits)
        {
            uint res = 0;
            do
            {
                range >>= 1;
                code -= range;
                // If subtracting half the range wrapped below zero, t becomes all ones, code is
                // restored and t + 1 adds a 0 bit; otherwise t is 0 and a 1 bit is added.
                uint t = (uint)0 - (code >> 31);
                code += range & t;
                if (code == range) throw new InvalidDataException("LZMA: corrupted");
                Normalize();
                res <<= 1;
                res += t + 1;
            } while (--numBits > 0);
            return res;
        }

        uint Bit(ushort[] probs, int i)
        {
            uint prob = probs[i];
            // The range splits at a point proportional to the probability of a 0 bit, and the
            // probability then moves 1/32 of the way toward the bit seen.
            uint bound = (range >> 11) * prob;
            uint symbol;
            if (code < bound)
            {
                prob += ((1u << 11) - prob) >> 5;
                range = bound;
                symbol = 0;
            }
            else
            {
                prob -= prob >> 5;
                code -= bound;
                range -= bound;
                symbol = 1;
            }
            probs[i] = (ushort)prob;
            Normalize();
            return symbol;
        }

        uint BitTree(ushort[] probs, int off, int numBits)
        {
            uint m = 1;
            // m starts at 1 and gains one bit per step, so it indexes nodes 1 to 2^numBits − 1.
            // For example, 3 bits read as 1, 0, 1 give m = 13, and subtracting 8 returns 5.
            for (int i = 0; i < numBits; i++) m = (m << 1) + Bit(probs, off + (int)m);
            return m - (1u << numBits);
        }

        uint BitTreeReverse(ushort[] probs, int off, int numBits)
        {
            // Bits arrive least significant first, but the tree path is walked exactly as in
            // BitTree.
            uint m = 1, sym = 0;
            for (int i = 0; i < numBits; i++)
            {
                uint b = Bit(probs, off + (int)m);
                m <<= 1;
                m += b;
                sym |= b << i;
            }
            return sym;
        }

        uint DecodeLen(LenDecoder l, int posState)
        {
            // Returns the length minus 2: 0 to 7 from the per-position low tree, 8 to 15 from mid,
            // and 16 to 271 from the shared high tree.
            if (Bit(l.Choice, 0) == 0) return BitTree(l.Low, posState << 3, 3);
            if (Bit(l.Choice, 1) == 0) return 8 + BitTree(l.Mid, posState << 3, 3);
            return 16 + BitTree(l.High, 0, 8);
        }

        void DecodeLiteral()
        {
            byte prevByte = outPos > 0 ? outBuf[outPos - 1] : (byte)0;
            uint symbol = 1;
            // Each context owns 0x300 probabilities, chosen by the low lp bits of position and the
            // top lc bits of the previous byte. With lc = 3, lp = 0 and previous byte 0xC5, the
            // context is 6 and the offset is 4608.
            int off = 0x300 * (((outPos & ((1 << lp) - 1)) << lc) + (prevByte >> (8 - lc)));
            // After a match (state 7 or more), the byte at rep0 guides decoding. While decoded
            // bits agree with it, probabilities come from the 0x100 or 0x200 block picked by the
            // match bit; from the first mismatch on, the plain block is used.
            if (state < 7)
                do symbol = (symbol << 1) | Bit(literal, off + (int)symbol);
                while (symbol < 0x100);
            else
            {
                if (rep0 >= outPos) throw new InvalidDataException("LZMA: distance");
                uint matchByte = outBuf[outPos - (int)rep0 - 1];
                do
                {
                    uint matchBit = (matchByte >> 7) & 1;
                    matchByte <<= 1;
                    uint bit = Bit(literal, off + ((1 + (int)matchBit) << 8) + (int)symbol);
                    symbol = (symbol << 1) | bit;
                    if (matchBit != bit) break;
                } while (symbol < 0x100);
                while (symbol < 0x100)
                    symbol = (symbol << 1) | Bit(literal, off + (int)symbol);
            }
            // symbol carries a leading 1 bit, so subtracting 0x100 leaves the byte.
            outBuf[outPos++] = (byte)(symbol - 0x100);
        }

        uint DecodeDistance(uint len)
        {
            // Lengths 0, 1 and 2 each pick their own posSlot tree, and anything above 2 shares the
            // fourth.
            uint lenState = len > kNumLenToPosStates - 1 ? kNumLenToPosStates - 1 : len;
            uint posSlot = BitTree(this.posSlot, (int)lenState << 6, 6);
            // Slots 0 to 3 are the distance itself. Higher slots give two top bits plus numDirect
            // more; slot 6, for example, means 8 plus a two-bit reverse tree read at posDecoders
            // offset 2, giving 8 to 11.
            if (posSlot < 4) return posSlot;
            int numDirect = (int)(posSlot >> 1) - 1;
            uint dist = (2 | (posSlot & 1)) << numDirect;
            // From slot 14 on (base 128 or more), the middle bits are direct and only the low 4
            // come from the align tree.
            if (posSlot < kEndPosModelIndex)
                dist += BitTreeReverse(posDecoders, (int)(dist - posSlot), numDirect);
            else
            {
                dist += DecodeDirectBits(numDirect - kNumAlignBits) << kNumAlignBits;
                dist += BitTreeReverse(align, 0, kNumAlignBits);
            }
            return dist;
        }

        const int kNumAlignBits = 4;

        void Decode(int end)
        {
            while (outPos < end)
            {
                int posState = outPos & ((1 << pb) - 1);
                if (Bit(isMatch, (state << kNumPosBitsMax) + posState) == 0)
                {
                    DecodeLiteral();
                    // A literal moves state toward 0, a match sets 7 or 10, a rep match 8 or 11,
                    // and a short rep 9 or 11.
                    state = state < 4 ? 0 : state < 10 ? state - 3 : state - 6;
                    continue;
                }
                uint len;
                if (Bit(isRep, state) != 0)
                {
                    // A rep must refer to earlier output.
                    if (outPos == 0) throw new InvalidDataException("LZMA: rep at 0");
                    if (Bit(isRepG0, state) == 0)
                    {
                        // A zero bit here means a single byte copied from distance rep0, with no
                        // length field.
                        if (Bit(isRep0Long, (state << kNumPosBitsMax) + posState) == 0)
                        {
                            if (rep0 >= outPos) throw new InvalidDataException("LZMA: distance");
                            state = state < 7 ? 9 : 11;
                            outBuf[outPos] = outBuf[outPos - (int)rep0 - 1];
                            outPos++;
                            continue;
                        }
                    }
                    else
                    {
                        uint distance;
                        // Using rep1, rep2 or rep3 moves it to the front and shifts the distances
                        // before it back by one.
                        if (Bit(isRepG1, state) == 0) distance = rep1;
                        else
                        {
                            if (Bit(isRepG2, state) == 0) distance = rep2;
                            else { distance = rep3; rep3 = rep2; }
                            rep2 = rep1;
                        }
                        rep1 = rep0;
                        rep0 = distance;
                    }
                    len = DecodeLen(repLenDec, posState);
                    state = state < 7 ? 8 : 11;
                }
                else
                {
                    // A new match pushes the distance history back before the new rep0 is decoded.
                    rep3 = rep2; rep2 = rep1; rep1 = rep0;
                    len = DecodeLen(lenDec, posState);
                    state = state < 7 ? 7 : 10;
                    rep0 = DecodeDistance(len);
                    if (rep0 == 0xFFFFFFFFu) break; // маркер конца (не для LZMA2)
                }
                if (rep0 >= outPos) throw new InvalidDataException("LZMA: distance");
                int toCopy = (int)len + kMatchMinLen;
                if (toCopy > end - outPos) throw new InvalidDataException("LZMA: length");
                int src = outPos - (int)rep0 - 1;
                // Copying forward one byte at a time lets the source overlap the bytes being
                // written, so rep0 = 0 repeats the last byte toCopy times.
                for (int i = 0; i < toCopy; i++) outBuf[outPos++] = outBuf[src + i];
            }
        }
    }
}

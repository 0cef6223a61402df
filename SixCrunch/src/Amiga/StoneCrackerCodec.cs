/*
 * Decodes S404 data: a 16-byte header holding big-endian unpacked and packed lengths, then a
 * packed body read backwards from its end. The bit reader pulls 16-bit big-endian words while
 * stepping the read pointer down, and hands out bits MSB-first. Each step reads a 9-bit header
 * code that selects a literal byte, a literal run, or a back-reference. The output buffer is also
 * filled from its last byte towards the first. A back-reference copies bytes from higher,
 * already-written positions, at distance offset + 1.
 */
using System;
using System.IO;

namespace SixCrunch.Amiga
{
    /// <summary>
    /// StoneCracker S404 — backward-LZ cruncher with a 16-byte header. Decode-only,
    /// following s404_dec.c. The packed-data read pointer walks backwards from the
    /// end of the packed data; bits are drawn MSB-first out of the 16-bit window;
    /// output is written backwards as well.
    /// </summary>
    public sealed class StoneCrackerCodec : CodecBase, IDetectable
    {
        public override CodecDescriptor Descriptor { get; } = new CodecDescriptor
        {
            Id = "stonecracker",
            DisplayName = "StoneCracker S404",
            Platform = Platform.Amiga,
            PayloadKind = PayloadKind.StreamCompressor,
            Description = "Amiga StoneCracker S404 backward LZ cruncher; decode-only.",
            InputExtensions = new[] { "stc" },
            OutputExtensions = new[] { "bin" },
            Capabilities = CodecCapabilities.DecodeOnly,
            License = "public-domain",
            SourceProvenance = "sources/amigadepacker-master/s404_dec.c",
            Signatures = new[] { new DetectionSignature { Offset = 0, Magic = new byte[] { (byte)'S', (byte)'4', (byte)'0', (byte)'4' }, Description = "\"S404\" magic" } },
        };

        protected override void UnpackStream(Stream input, Stream output, CodecOptions options)
        {
            byte[] whole = ReadAll(input);
            if (whole.Length < 16) throw new InvalidDataException("S404: stream too short for a header.");
            if (whole[0] != 'S' || whole[1] != '4' || whole[2] != '0' || whole[3] != '4')
                throw new InvalidDataException("S404: bad magic (expected \"S404\").");
            // Both length fields are read as unsigned 32-bit values held in a long. The unpacked
            // length is then capped at the largest allowed array size, and the packed length must
            // fit in the input after the header.
            long destLen = ReadBE32(whole, 8);
            long srcLen = ReadBE32(whole, 12);
            if (destLen < 0 || srcLen < 0) throw new InvalidDataException("S404: negative length field.");
            if (destLen > Array.MaxLength) throw new InvalidDataException("S404: unpacked length is too large.");
            if (16 + srcLen > whole.Length) throw new InvalidDataException("S404: packed length exceeds the stream.");
            byte[] dest = Decompress(whole, 16, (int)srcLen, (int)destLen);
            output.Write(dest, 0, dest.Length);
        }

        private static byte[] Decompress(byte[] data, int srcOff, int srcLength, int destLength)
        {
            byte[] dest = new byte[destLength];
            // Everything below goes down from here. Both the bit-count word and the first data
            // word are found below this pointer.
            int wp = srcOff + srcLength;    // packed-data read pointer, walks backwards
            uint word;

            // Read one big-endian word at the packed-data read pointer.
            uint ReadWord()
            {
                if (wp + 1 >= data.Length || wp < srcOff) throw new InvalidDataException("S404: read past end of packed data.");
                return (uint)((data[wp] << 8) | data[wp + 1]);
            }

            // get_b: bits counted MSB-first out of the 16-bit window, refilled backwards.
            int left = (int)ReadWord() & 15;
            // Returns the next nbits bits as a number, most significant first. When the window
            // runs short, the bits left over are moved up, the next lower word is ORed in below
            // them, and the window is reset to 16 fresh bits minus those still owed.
            uint Getb(int nbits)
            {
                word &= 0xFFFF;
                if (left < nbits)
                {
                    word <<= left;
                    word |= ReadWord();
                    wp -= 2;
                    nbits -= left;
                    left = 16;
                }
                left -= nbits;
                word <<= nbits;
                return (word >> 16) & 0xFFFF;
            }

            // Step back (wp -= 2), prime `word` with the first data word, wp -= 2,
            // read the offset bit count, wp -= 2.
            wp -= 2;
            word = ReadWord();
            wp -= 2;
            // Width of the long-offset field. The far-offset cases read bitCount minus the bits
            // already held in the header code.
            int bitCount = (int)ReadWord();
            wp -= 2;

            int dp = destLength;            // output write pointer counts down
            while (dp > 0)
            {
                uint hdr = Getb(9);
                // Values below 256: literal byte.
                if (hdr < 256 && hdr >= 0)
                {
                    dest[--dp] = (byte)hdr;
                    continue;
                }
                // 318/319: literal run of 14..45 bytes.
                if (hdr == 318 || hdr == 319)
                {
                    hdr <<= 4;
                    hdr |= Getb(4);
                    // Only the bit below the 4 new ones survives the 5-bit mask, and that bit is 0
                    // for 318 and 1 for 319. So 319 followed by 0101 gives 16 + 5 + 14 = 35 bytes.
                    int n = ((int)hdr & 31) + 14;
                    if (n > dp) throw new InvalidDataException("S404: literal run overflows the output.");
                    while (n-- > 0) dest[--dp] = (byte)Getb(8);
                    continue;
                }
                // Otherwise compute the match offset and length from the 2-4 higher bits and bit count.
                int length;
                // Codes 384–511 are 2- or 3-byte matches. In this branch and the next two, the
                // offset falls into one of three ranges: 0–31 (short), 32–543 (base 32), or 544
                // and up (base 0x220, long field).
                if (hdr >= 384)
                {
                    length = (hdr & 64) != 0 ? 3 : 2;
                    if ((hdr & 32) != 0)
                    {
                        hdr = (hdr & 31) << (bitCount - 5);
                        hdr |= Getb(bitCount - 5);
                        hdr += 0x220;
                    }
                    else if ((hdr & 48) != 0)
                    {
                        // Bit 5 is already known to be clear, so bit 4 picks this case, and 4
                        // header bits plus 1 new bit give offsets 0–31.
                        hdr = (hdr & 15) << 1;
                        hdr |= Getb(1);
                    }
                    else
                    {
                        hdr = (hdr & 15) << 5;
                        hdr |= Getb(5);
                        hdr += 32;
                    }
                }
                else if (hdr >= 320)
                {
                    // Codes 320–383 encode lengths 4–7 in bits 4–5.
                    length = (((int)hdr & 48) >> 4) + 4;
                    if ((hdr & 8) != 0)
                    {
                        hdr = (hdr & 7) << (bitCount - 3);
                        hdr |= Getb(bitCount - 3);
                        hdr += 0x220;
                    }
                    else if ((hdr & 12) != 0)
                    {
                        hdr = (hdr & 3) << 3;
                        hdr |= Getb(3);
                    }
                    else
                    {
                        hdr = (hdr & 3) << 7;
                        hdr |= Getb(7);
                        hdr += 32;
                    }
                }
                else if (hdr >= 288)
                {
                    // Codes 288–317 encode lengths 8–22, since 318 and 319 were taken as literal
                    // runs above.
                    length = (((int)hdr & 30) >> 1) + 8;
                    if ((hdr & 1) != 0)
                    {
                        hdr = Getb(bitCount);
                        hdr += 0x220;
                    }
                    else
                    {
                        hdr = Getb(6);
                        // With bit 5 set, the remaining 5 bits are the offset (0–31). Otherwise 6
                        // + 4 bits plus 32 give 32–543.
                        if ((hdr & 32) != 0) hdr &= 31;
                        else
                        {
                            hdr <<= 4;
                            hdr |= Getb(4);
                            hdr += 32;
                        }
                    }
                }
                else
                {
                    // Codes 256–287: a length of 23 or more. Each byte of 255 adds 255 and asks
                    // for another byte, so 255 followed by 10 gives 23 + 255 + 10 = 288.
                    hdr = (hdr & 31) << 3;
                    hdr |= Getb(3);
                    length = 23;
                    while (hdr == 255)
                    {
                        length += (int)hdr;
                        hdr = Getb(8);
                    }
                    length += (int)hdr;
                    hdr = Getb(7);
                    if ((hdr & 64) != 0)
                    {
                        hdr = (hdr & 63) << (bitCount - 6);
                        hdr |= Getb(bitCount - 6);
                        hdr += 0x220;
                    }
                    else if ((hdr & 32) != 0) hdr &= 31;
                    else
                    {
                        hdr <<= 4;
                        hdr |= Getb(4);
                        hdr += 32;
                    }
                }

                // Back-copy `length` bytes at source = dp + hdr + 1, both backward.
                if (length > dp || (long)dp + hdr >= destLength)
                    throw new InvalidDataException("S404: match exceeds the output bounds.");
                while (length-- > 0)
                {
                    --dp;
                    // The source sits hdr + 1 bytes above the destination, so with offset 0 this
                    // repeats the byte just written.
                    dest[dp] = dest[dp + (int)hdr + 1];
                }
            }
            return dest;
        }

        /// <summary>
        /// Reads into a long, so a field with its top bit set stays a large positive length instead
        /// of turning negative.
        /// </summary>
        private static long ReadBE32(byte[] b, int off) =>
            ((long)b[off] << 24) | ((long)b[off + 1] << 16) | ((long)b[off + 2] << 8) | b[off + 3];

        /// <inheritdoc />
        public bool TryDetect(Stream input, out double confidence, out string reason)
        {
            confidence = 0; reason = null;
            // ReadByte returns -1 at end of stream, which fails every comparison, so short inputs
            // are simply not detected.
            int b0 = input.ReadByte(), b1 = input.ReadByte(), b2 = input.ReadByte(), b3 = input.ReadByte();
            if (b0 == 'S' && b1 == '4' && b2 == '0' && b3 == '4')
            { confidence = 0.90; reason = "\"S404\" magic"; return true; }
            return false;
        }
    }
}

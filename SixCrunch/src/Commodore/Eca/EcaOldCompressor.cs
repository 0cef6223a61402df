using System;
using System.Collections.Generic;

namespace SixCrunch.Commodore.Eca;

/// <summary>
/// COMPRESSOR for the OLDER ECA format.
///
/// File: .prg loaded at $0801. It holds a fixed 340-byte loader/decompressor stub, followed by the
/// packed stream. Two pointer words inside the stub are patched in. $0851/$0852 holds the stream
/// start after the loaded pages have been moved to the top of memory. $0853/$0854 holds the load
/// address of the original program, where output is written.
///
/// CONTROL BYTES:
///   $00          stop
///   $01-$7F      literal run: that many bytes are copied verbatim
///   $80-$9F      long RLE: count byte (0 = 256) plus 256 * (control &amp; 31), then the value byte
///   $A0-$BF      RLE of $00, (control &amp; 31) times (0 = 256)
///   $C0-$DF      RLE of $FF, (control &amp; 31) times (0 = 256)
///   $E0-$FF      RLE of the next byte, (control &amp; 31) times (0 = 256)
///
/// ORACLE: every result is decompressed again with <see cref="EcaOldDecompressor"/>. <see cref="Compress"/>
/// only returns output that round-trips byte-exactly.
/// </summary>
public static class EcaOldCompressor
{
    /// <summary>
    /// The stub occupies $0801 up to StreamStart, so the packed stream always begins 340 bytes
    /// after the load address.
    /// </summary>
    private const int Load = 0x0801, StreamStart = Load + 340; // stub+decompressor

    public static byte[] Compress(byte[] prg)
    {
        if (prg == null || prg.Length < 3) throw new ArgumentException("not a valid .prg (need load address + at least one byte).", nameof(prg));
        int origLoad = prg[0] | (prg[1] << 8);
        var body = new byte[prg.Length - 2]; Array.Copy(prg, 2, body, 0, body.Length);
        var stream = BuildStream(body);

        // delta is the 16-bit two's complement of the stream length, e.g. a 1000-byte stream gives
        // $FC18; fileEnd past $10000 means the image cannot be held in 64K.
        int L = stream.Length, delta = (0x10000 - L) & 0xFFFF, fileEnd = StreamStart + L;
        if (fileEnd > 0x10000) throw new NotSupportedException("old-ECA: packed stream does not fit in memory.");

        var mem = new byte[0x10000];
        Array.Copy(Stub, 0, mem, Load, Stub.Length);
        // These four bytes lie inside the stub image, so they must be written after the stub is
        // copied or the copy would overwrite them.
        mem[0x851] = (byte)(delta & 0xFF);          // delta  lo
        mem[0x852] = (byte)(delta >> 8);            // delta  hi
        mem[0x853] = (byte)(origLoad & 0xFF);       // LOAD address lo
        mem[0x854] = (byte)(origLoad >> 8);         // LOAD address hi
        Array.Copy(stream, 0, mem, StreamStart, L);

        var file = new byte[2 + (fileEnd - Load)];
        // The packed file always loads at $0801, whatever the original load address was.
        file[0] = 0x01; file[1] = 0x08;
        Array.Copy(mem, Load, file, 2, fileEnd - Load);

        // The decompressor re-creates the in-place memory moves, so a stream that overruns its own
        // unread input fails here rather than producing bad output.
        var back = EcaOldDecompressor.Decompress(file);           // round-trip oracle (always)
        if (!Equal(back, prg))
            throw new NotSupportedException("old-ECA: input is not compressible within the in-place margin.");
        return file;
    }

    /// <summary>Packs the body (the .prg minus its 2-byte address) into the control-byte stream.
    /// Runs of $00 or $FF are packed from two bytes on, and runs of any other value from three bytes on.
    /// All other bytes become literal runs of at most 127 bytes. The stream ends with a stop byte.</summary>
    private static byte[] BuildStream(byte[] data)
    {
        var w = new List<byte>();
        var pend = new List<byte>();
        void Flush()
        {
            int i = 0; while (i < pend.Count)
            {
                // Literal runs are split at 127 because control values of $80 and above mean RLE.
                int take = Math.Min(127, pend.Count - i);      // control 1-127 = literal run
                w.Add((byte)take);
                for (int k = 0; k < take; k++) w.Add(pend[i + k]);
                i += take;
            }
            pend.Clear();
        }
        int p = 0, n = data.Length;
        while (p < n)
        {
            // rep is capped at 8192, the most a single long-RLE token can carry: 256 from the
            // count byte plus 256 times the largest low-bit value the loop emits.
            int v = data[p]; int rep = 1;
            while (p + rep < n && data[p + rep] == v && rep < 8192) rep++;
            // $00/$FF runs from two bytes, other runs from three
            bool run = (v == 0 || v == 255) ? rep >= 2 : rep >= 3;
            if (run)
            {
                Flush();
                int need = rep;
                while (need > 0)
                {
                    if (v == 0 || v == 255)
                    {
                        // $00 and $FF runs use the short forms with up to 31 per control byte; a
                        // 70-byte zero run becomes $BF, $BF, $A8.
                        int pref = v == 0 ? 1 : 2; int ctrl = Math.Min(31, need);
                        w.Add((byte)(0x80 | (pref << 5) | ctrl)); need -= ctrl;
                    }
                    else if (need >= 4)
                    {
                        // t is chosen so the count byte lands in 1..256; for c = 300, t = 1 and
                        // the count byte is 44, which decodes as 44 + 256.
                        int c = Math.Min(8192, need); int t = (c - 1) >> 8; int vv = c - 256 * t;
                        w.Add((byte)(0x80 | t)); w.Add((byte)(vv & 0xFF)); w.Add((byte)v); need -= c;
                    }
                    else
                    {
                        // Runs of exactly three of another value take the two-byte $E0 form
                        // instead of the three-byte long form.
                        int c = Math.Min(31, need);
                        w.Add((byte)(0xE0 | c)); w.Add((byte)v); need -= c;
                    }
                }
                p += rep;
            }
            else { pend.Add((byte)v); p++; }
        }
        Flush();
        // A zero control byte stops the decoder, so the stream needs no length field.
        w.Add(0);                                                  // end stop
        return w.ToArray();
    }

    private static bool Equal(byte[] a, byte[] b)
    {
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }

    // ===== the Old ECA decompressor stub machine code (.prg load $0801) =====
    private static readonly byte[] Stub = {
        0x18, 0x08, 0xC2, 0x07, 0x9E, 0x32, 0x30, 0x37, 0x34, 0x3A, 0x20, 0x20, 0x20, 0x4E, 0x2E, 0x59, // $0801
        0x2E, 0x53, 0x20, 0x27, 0x38, 0x36, 0x00, 0x00, 0x00,
        0x78, 0xA9, 0x34, 0x85, 0x01,                                                                     // SEI; $01=$34
        0x2C, 0xFF, 0xFF, 0xA0, 0x00, 0xC6,                                                               // BIT $FFFF; LDY#$00; DEC $AF
        0xAF, 0xCE, 0x2D, 0x08, 0xB1, 0xAE, 0x99, 0x00, 0x00, 0xC8, 0xD0, 0xF8, 0xA5, 0xAF, 0xC9, 0x07,
        0xD0, 0xED, 0xA2, 0xFF, 0x9A,
        0xB9, 0x55, 0x08, 0x99, 0x00, 0x01, 0xC8, 0xD0, 0xF7, 0xA0, 0x04,                                 // move1: ->$0100, Y=4
        0xB9, 0x50, 0x08, 0x99, 0x57, 0x00, 0x88, 0xD0, 0xF7, 0x4C, 0x00, 0x01,
        0x5D, 0xB5, 0x01,
        0x08,
        0xB1, 0x58, 0xF0, 0x23, 0x10, 0x2C, 0x2A, 0x2A, 0x2A, 0x2A, 0x29, 0x03, 0xAA,
        0xBD, 0x23, 0x01, 0x8D, 0x1F, 0x01, 0xB1, 0x58, 0x29, 0x1F, 0xAA, 0xE6, 0x58, 0xD0, 0x02, 0xE6,
        0x59, 0x4C, 0xFF, 0x01, 0xEA, 0xEA, 0x70, 0x53, 0x55, 0x65,
        0x2C, 0xFF, 0xFF, 0xA9, 0x37, 0x85, 0x01, 0x58, 0x4C, 0x00, 0x0A, 0xB1, 0x58, 0x29, 0x7F, 0xAA,
        0xE6, 0x58, 0xD0, 0x02, 0xE6, 0x59, 0xB1, 0x58, 0x91, 0x5A, 0xE6, 0x5A, 0xD0, 0x02, 0xE6, 0x5B,
        0xCA, 0xD0, 0xED, 0xE6, 0x58, 0xD0, 0xB2, 0xE6, 0x59, 0x4C, 0x00, 0x01, 0x98, 0x2C, 0xA9, 0xFF,
        0x91, 0x5A, 0xE6, 0x5A, 0xD0, 0x02, 0xE6, 0x5B, 0xCA, 0xD0, 0xF5, 0xF0, 0x9C, 0x00, 0xB1, 0x58,
        0xE6, 0x58, 0xD0, 0xEC, 0xE6, 0x59, 0x4C, 0x57, 0x01, 0x86, 0x5C, 0xB1, 0x58, 0xAA, 0xE6, 0x58,
        0xD0, 0x02, 0xE6, 0x59, 0xB1, 0x58, 0xE6, 0x58, 0xD0, 0x02, 0xE6, 0x59, 0x91, 0x5A, 0xE6, 0x5A,
        0xD0, 0x02, 0xE6, 0x5B, 0xCA, 0xD0, 0xF5, 0xC6, 0x5C, 0x10, 0xF1, 0x4C, 0x00, 0x01,
        0x22, 0x24, 0x08, 0xC1, 0x07, 0x9E, 0x20, 0x32, 0x35, 0x36, 0x30, 0x20, 0x43, 0x52, 0x41, 0x43,
        0x4B, 0x45, 0x44, 0x20, 0x42, 0x59, 0x20, 0x43, 0x2E, 0x43, 0x2E, 0x43, 0x2E, 0x20, 0x53, 0x4F,
        0x46, 0x54, 0x20,
        0xA3, 0x01, 0x9F, 0xA2, 0x04, 0x42, 0x00, 0x85, 0x10,
        0xA3, 0x01, 0x43, 0x80, 0xC9, 0x00, 0x01, 0xAB, 0xA5, 0x2D, 0x48, 0x8A, 0x48, 0x98, 0x48, 0xA9,
        0x7F, 0x8D, 0x0D, 0xDD, 0xAC, 0x0D, 0xDD, 0x10, 0x06, 0x68, 0xA8, 0x68, 0xAA, 0x68, 0x40, 0x20,
        0x87, 0xEA, 0xA5, 0xCB, 0xC9, 0x01, 0xD0, 0x0A, 0xAD, 0x8D, 0x02, 0xC9, 0x00, 0xD0, 0x03, 0x4C,
        0x66, 0xFE, 0x58, 0xD8, 0x4C, 0x80, 0x54, 0xB3, 0x08, 0x48, 0xA9, 0x7F, 0x8D, 0x0D, 0xDD
    };
}

namespace SixCrunch.Commodore.SledgeHammer;

/// <summary>Pack a plain C64 <c>.prg</c> with the SledgeHammer command-RLE (v1.0-shaped) loader —
/// the encode partner of <see cref="SledgeHammerDecoder"/>. The loader is a fixed template; packing
/// wraps the command-RLE body in it and pokes its page count, auto-start address and size cells.
/// Self-verified by decoding the result back through <see cref="SledgeHammerDecoder"/> before
/// returning.</summary>
internal static class SledgeHammerEncoder
{
    // 239-byte loader template loaded at $0801 (BASIC SYS line, relocator and decoder); the stream
    // follows it at $08F0. The cells at $082C, $08CC/D and $08EA..$08EF are poked per program.
    private const string StubBase64 = "DggaA54y" +
        "MDY0IFpDAAAAeKkAjSDQhQGgBb7qCJYtiBD4ueoHmboDiND3ompMAASxL5kA/8jQ+M4EBMYwytDwpTLwehixMUpKqrEx" +
        "IJ4EKQPwOckB8ETJAtAPsTGRLSCeBCClBMrQ8/DWhoyxMYWLIJ4EpYvQBgWM8MXGjMaLsTGRLSCeBCClBExDBLExIJ4E" +
        "kS0gpQTK0PjwpYaMsTGFiyCeBLExqiCeBKWL0AYFjPCOxozGi4qRLSClBNDspS2mLoWuhq+pN4UBWEygD+Yx0ALmMmDm" +
        "LdAC5i5gEwwFBAcFIAgBDQ0FEiEACPhw+JY=";

    /// <summary>Encode a plain C64 <c>.prg</c> (2-byte load address + body) into a SledgeHammer
    /// self-relocating command-RLE program. <paramref name="runAddress"/> is the loader's auto-start
    /// target; it defaults to the input load address.</summary>
    internal static byte[] Encode(byte[] targetPrg, int? runAddress = null)
    {
        if (targetPrg == null || targetPrg.Length < 2)
        {
            throw new System.ArgumentException("SledgeHammer encode expects a .prg (2-byte load address + body).");
        }

        if (runAddress.HasValue && (runAddress.Value < 0 || runAddress.Value > 0xFFFF))
        {
            throw new System.ArgumentOutOfRangeException(
                nameof(runAddress),
                $"SledgeHammer run address ${runAddress.Value:x4} is outside the 6502 address space ($0000-$ffff).");
        }

        int load = targetPrg[0] | (targetPrg[1] << 8);
        int effectiveAddr = runAddress ?? load;
        int bodyLen = targetPrg.Length - 2;

        byte[] compressed = CompressCommandRle(targetPrg, 2, bodyLen);
        int fileLen = compressed.Length;
        // The stream is placed so that it ends exactly at $FFFF.
        int mem = 0x10000 - fileLen;                           // relocate-to address
        // Below $0200 the relocated stream would reach the zero page and stack.
        if (fileLen < 1 || mem < 0x200)
        {
            throw new System.NotSupportedException($"SledgeHammer encode: stream too large ({fileLen} bytes) for the v1.0 loader.");
        }

        // Example: a 1000-byte stream puts the end cell at $07F0 + 1000 = $0BD8, which is where
        // the stream ends in the packed file.
        int addrEnd = 0x7F0 + fileLen;                         // stream end cell
        // Example: mem $FC18 gives pages = 256 - $FC = 4.
        int pages = 256 - (mem >> 8);                          // page-copy count
        if (pages < 1 || pages > 0xFF)
        {
            throw new System.NotSupportedException("SledgeHammer encode: relocation page count out of range.");
        }

        byte[] template = System.Convert.FromBase64String(StubBase64);
        byte[] file = new byte[2 + template.Length + fileLen];
        void Poke(int addr, int val)
        {
            // Maps a C64 address to its file index; the file loads at $0801 behind the 2-byte
            // header.
            file[(addr - 0x0801) + 2] = (byte)val;
        }
        file[0] = 0x01; file[1] = 0x08;                        // load address $0801
        System.Array.Copy(template, 0, file, 2, template.Length);
        System.Array.Copy(compressed, 0, file, 2 + template.Length, fileLen);

        Poke(0x82C, pages);
        Poke(0x8CC, effectiveAddr & 0xFF);
        Poke(0x8CD, effectiveAddr >> 8);
        Poke(0x8EA, load & 0xFF);
        Poke(0x8EB, load >> 8);
        Poke(0x8EC, addrEnd & 0xFF);
        Poke(0x8ED, addrEnd >> 8);
        Poke(0x8EE, mem & 0xFF);
        Poke(0x8EF, mem >> 8);

        // Round-trips through the decoder, which also checks that Detect accepts the poked
        // template.
        if (!Equal(SledgeHammerDecoder.Decode(file), targetPrg))
        {
            throw new System.InvalidOperationException("SledgeHammer encode self-verify failed (decode mismatch).");
        }
        return file;
    }

    // Command-RLE vocabulary of SledgeHammerDecoder.DecodeCommandRle; the low two bits of a command
    // byte select the mode:
    //   short run     : [N<<2|0][fill]                      (N <= 63)
    //   long run      : [(N>>8)<<2|1][N&255][fill]
    //   short literal : [N<<2|2][N bytes]                   (N <= 63)
    //   long literal  : [(N>>8)<<2|3][N&255][N bytes]
    // Runs of 3 or more bytes become fills, everything else literal blocks.
    private static byte[] CompressCommandRle(byte[] src, int off, int len)
    {
        var o = new System.IO.MemoryStream();
        int i = 0;
        while (i < len)
        {
            int run = 1;
            byte fill = src[off + i];
            // 16383 is the largest count the 6-bit plus 8-bit long form can hold.
            while (i + run < len && src[off + i + run] == fill && run < 16383)
            {
                run++;
            }

            if (run >= 3)
            {
                EmitRun(o, run, fill);
                i += run;
                continue;
            }

            int s = i, n = 0;
            while (i < len && n < 16383)
            {
                int r = 1;
                byte b = src[off + i];
                // Only three equal bytes need to be seen to end the literal block at a run start.
                while (i + r < len && src[off + i + r] == b && r < 3)
                {
                    r++;
                }

                if (r >= 3)
                {
                    break;
                }

                i++; n++;
            }

            EmitLiterals(o, src, off + s, n);
        }

        return o.ToArray();
    }

    private static void EmitRun(System.IO.MemoryStream o, int n, byte fill)
    {
        while (n > 0)
        {
            int take = System.Math.Min(n, 16383);
            // A count of 0 cannot occur here, which would mean 256 to the decoder.
            if (take <= 63)
            {
                o.WriteByte((byte)((take << 2) | 0));
                o.WriteByte(fill);
            }
            else
            {
                o.WriteByte((byte)(((take >> 8) << 2) | 1));
                o.WriteByte((byte)(take & 255));
                o.WriteByte(fill);
            }

            n -= take;
        }
    }

    private static void EmitLiterals(System.IO.MemoryStream o, byte[] src, int start, int n)
    {
        int p = start;
        while (n > 0)
        {
            int take = System.Math.Min(n, 16383);
            if (take <= 63)
            {
                o.WriteByte((byte)((take << 2) | 2));
            }
            else
            {
                o.WriteByte((byte)(((take >> 8) << 2) | 3));
                o.WriteByte((byte)(take & 255));
            }

            o.Write(src, p, take);
            p += take;
            n -= take;
        }
    }

    private static bool Equal(byte[] a, byte[] b)
    {
        if (a.Length != b.Length)
        {
            return false;
        }

        for (int i = 0; i < a.Length; i++)
        {
            if (a[i] != b[i])
            {
                return false;
            }
        }

        return true;
    }
}

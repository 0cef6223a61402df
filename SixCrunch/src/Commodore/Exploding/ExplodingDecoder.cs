using System;
using System.IO;

namespace SixCrunch.Commodore.Exploding;

/// <summary>Runs the Exploding Cruncher v2 depacker over a self-extractor's memory image.</summary>
internal static class ExplodingDecoder
{
    /// <param name="prg">the whole .prg, SFX included</param>
    /// <param name="force">take the output even when the depack does not end exactly where the
    ///   file's own relocation loop expects the plaintext to start.</param>
    internal static byte[] Decode(byte[] prg, bool force = false) => Decode(
        ExplodingFormat.Probe(prg) ?? throw new InvalidDataException(
            "not an Exploding Cruncher v2 self-extractor."),
        force);

    internal static byte[] Decode(ExplodingParams p, bool force = false)
    {
        var mem = p.Image;

        // Stream and output both run downward through a 16-bit address space; every step wraps
        // with & 0xffff.
        int sp = p.StreamTop;        // source, descends
        byte fb = p.BitBuffer;       // bit buffer
        int dst = p.OutputTop;       // output, descends
        int remaining = p.Remaining; // bytes still to read from the stream
        int f6 = 0;                  // offset class; nonzero when the copy reads the window
        int f7 = 0;                  // count of bytes to copy
        int f8 = 0;                  // 256-page counter
        int f9 = 0;                  // copy source address
        // The 64K caps make a bad parameter set throw an error instead of looping forever.
        long read = 0, written = 0;  // run-away guards — a mis-seeded dialect must throw, not hang
        bool ended = false;

        byte ReadByte()
        {
            if (++read > 0x10000)
                throw new InvalidDataException("Exploding stream ran away (over 64K read).");
            byte v = mem[sp];
            sp = (sp - 1) & 0xffff;
            return v;
        }

        int Bit()
        {
            int bit = (fb >> 7) & 1;
            fb = (byte)(fb << 1);
            // A sentinel 1 bit travels behind the data; when the buffer shifts to zero, all eight
            // data bits have been used.
            if (fb != 0) return bit;
            // When the stream is used up, ended is set and 0 is returned; every loop checks ended
            // before acting on the bits.
            if (remaining == 0) { ended = true; return 0; }
            remaining--;
            byte v = ReadByte();
            // The sentinel is put back in the low bit as the new byte's first bit is taken.
            fb = (byte)((v << 1) | 1);
            return (v >> 7) & 1;
        }

        void Store(int n)            // one byte to dst + n, from the window or the stream
        {
            if (++written > 0x10000)
                throw new InvalidDataException("Exploding output ran away (over 64K written).");
            // f6 decides the source: nonzero copies from the window at f9, zero reads literals
            // from the stream.
            mem[(dst + n) & 0xffff] = f6 != 0 ? mem[(f9 + n) & 0xffff] : ReadByte();
        }

        void Copy()                  // f7 bytes, then f8 whole pages, to dst, retreating as it goes
        {
            int n = f7;
            if (n != 0)
            {
                dst = (dst - f7) & 0xffff;
                // Bytes fill from dst+f7 down to dst+1; n is wrapped to 8 bits so a count of 0 in
                // the page loop means 256.
                do { Store(n); n = (n - 1) & 0xff; } while (n != 0);
            }
            while (n != f8)
            {
                // Each whole page moves source and destination down by 256 before its 256 bytes
                // are stored.
                f9 = (f9 - 256) & 0xffff;
                f8 = (f8 - 1) & 0xff;
                dst = (dst - 256) & 0xffff;
                do { Store(n); n = (n - 1) & 0xff; } while (n != 0);
            }
        }

        while (!ended)
        {
            // ---- literal run: an interleaved byte count, then that many bytes ----
            int nib = 0;
            f6 = 0;
            f8 = 0;
            bool haveLit = true;
            do
            {
                int lead = Bit(); if (ended) break;
                int cont = (nib >> 7) & 1;
                nib = ((nib << 1) | lead) & 0xff;
                // A zero count with no carry means an empty literal run.
                if (nib == 0 && cont == 0) { haveLit = false; break; }
                // Bits shifted out of nib build f8, the count of whole pages.
                f8 = ((f8 << 1) | cont) & 0xff;
            } while (Bit() != 0 && !ended);   // a clear bit ends the code
            if (ended) break;
            if (haveLit)
            {
                f7 = nib;
                // The stream is read downward, so the literal bytes also come off remaining.
                int s = (remaining - nib) & 0xffff;
                f9 = s;
                remaining = (s - (f8 << 8)) & 0xffff;
                Copy();
            }

            // ---- match length: the same code; anything longer than two sets the high flag ----
            f9 = 0;
            nib = 0;
            do
            {
                nib = ((nib << 1) | Bit()) & 0xff;
                if (ended || nib == 0) break;
                // f6 becomes 1 for matches longer than two, which selects the upper half of the
                // width table.
                if ((nib & 0x80) != 0) { f6 = (f6 + 1) & 0xff; break; }
                if (Bit() == 0) { f6 = (f6 + 1) & 0xff; break; }
            } while (!ended);
            if (ended) break;
            f7 = (nib + 2) & 0xff;

            // ---- the offset: a two-bit class, then its width groups, MSB first ----
            for (int n = 0; n < 2; n++) f6 = ((f6 << 1) | Bit()) & 0xff;
            if (ended) break;
            int off = 0;
            while (true)
            {
                // Index f6 & 7 picks a width; each further class in the loop adds one to the
                // value, as Accumulate does on the encoding side.
                for (int c = p.Table[f6 & 7], width = 0; width < c; width++)
                    off = ((off << 1) | Bit()) & 0xffff;
                if (ended || (f6 & 3) == 0) break;
                off = (off + 1) & 0xffff;
                f6 = (f6 - 1) & 0xff;
            }
            if (ended) break;
            // The output moves downward, so the window sits above dst.
            f9 = (dst + off) & 0xffff;               // the sliding window trails the output
            f6++;
            Copy();
        }

        // After a correct depack, dst is one byte below where the relocation loop starts reading.
        int expect = (p.RelocSource - 1) & 0xffff;
        if (dst != expect && !force)
            throw new InvalidDataException(
                $"Exploding depack ended at ${dst:x4} but the file's own relocation loop expects the " +
                $"plaintext to start at ${p.RelocSource:x4} (i.e. to end at ${expect:x4}). " +
                $"This build does not decode with the reference grammar; pass force=1 to take the output anyway.");
        int plainLen = 0x10000 - p.RelocSource;
        // The result starts with a load address so it is a .prg again.
        var plain = new byte[2 + plainLen];      // load address, then the plaintext
        plain[0] = (byte)(p.RelocDest & 0xff);
        plain[1] = (byte)(p.RelocDest >> 8);
        Buffer.BlockCopy(mem, p.RelocSource, plain, 2, plainLen);
        return plain;
    }
}

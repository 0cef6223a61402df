/*
 * Packs a C64 .prg into a self-extracting .prg. Compress strips the two-byte load address,
 * BuildStream turns the payload into run-length tokens, and the stream is placed in a 64 KB memory
 * image behind the fixed stub, with the header words patched in at $0842. EcaDecompressor then
 * runs the finished file through an emulation of the stub, and Compress returns the file only if
 * the output equals the input byte for byte. The decompressor finds the stub's header and routine
 * table by byte patterns, moves the packed data to the top of memory, and expands the tokens
 * forwards from the original load address.
 */
using System;
using System.Collections.Generic;

namespace SixCrunch.Commodore.Eca;

/// <summary>
/// ECA: byte-oriented run-length packer producing a self-extracting .prg.
///
/// Container (loaded at $0801):
///   $0801:  BASIC SYS line, relocator and decruncher stub
///   $0842:  load address of the original program           lo/hi
///   $0844:  stream address after relocation (65536 - len)  lo/hi
///   $0846:  end of the packed file in memory               lo/hi
///   $0948:  token stream
/// The stub moves the packed data up so that it ends at $FFFF and expands
/// it forwards to the original load address.
///
/// Tokens (top three bits select the routine, n = low five bits):
///   $20+n:  n literal bytes follow (0 = 256).
///   $60+n:  n*256 + lo literal bytes (lo follows, 0 = 256).
///   $80+n:  repeat a byte n*256 + lo times (lo, then the byte).
///   $A0+n:  n bytes $00.    $C0+n: n bytes $FF.
///   $E0+n:  repeat the following byte n times.
///   $00:    end.
/// </summary>
public static class EcaCompressor
{
    /// <summary>
    /// Address the output file loads to; the stub is copied here and the file's first two bytes
    /// hold this value.
    /// </summary>
    private const int Load = 0x0801;
    /// <summary>
    /// Absolute address where Compress copies the token stream; the output file covers Load up to
    /// StreamStart plus the stream length.
    /// </summary>
    private const int StreamStart = 0x0948;

    /// <summary>
    /// Returns the packed .prg: load address $0801, then the stub, header and tokens. Throws
    /// ArgumentException for null or under three bytes, and NotSupportedException when the stream
    /// would pass $FFFF or the round trip does not reproduce prg exactly.
    /// </summary>
    public static byte[] Compress(byte[] prg)
    {
        if (prg is null || prg.Length < 3)
            throw new ArgumentException("not a valid .prg (need load address + at least one byte).", nameof(prg));

        // Little-endian load address from the first two bytes; the rest is the payload BuildStream
        // encodes.
        int loadAddress = prg[0] | (prg[1] << 8);
        var data = new byte[prg.Length - 2];
        Array.Copy(prg, 2, data, 0, data.Length);

        byte[] stream = BuildStream(data);
        int len = stream.Length;

        // The stub moves the stream so that it ends at $FFFF, so its new start is 65536 minus its
        // length; e.g. a 1000-byte stream starts at $FC18. The end token keeps len at least 1.
        int streamAddr = (65536 - len) & 0xffff;
        // End of the packed data as loaded; it also goes into the header at $0846 as srcAddr, the
        // end the stub moves from.
        int loadEnd = StreamStart + len;
        int srcAddr = loadEnd;

        // Streams longer than 65536 - $0948 bytes would run past the top of memory when loaded.
        if (loadEnd > 65536)
            throw new NotSupportedException("ECA: packed stream does not fit in memory.");

        // Full address space, so the stub, header and stream are written at their absolute
        // addresses before the file bytes are cut out.
        var mem = new byte[65536];
        Array.Copy(Stub, 0, mem, Load, Stub.Length);
        // The six header bytes overwrite stub bytes at $0842–$0847, so the stub must be copied
        // first. Each word is stored low byte first.
        mem[0x0842] = (byte)(loadAddress & 0xff);
        mem[0x0843] = (byte)(loadAddress >> 8);
        mem[0x0844] = (byte)(streamAddr & 0xff);
        mem[0x0845] = (byte)(streamAddr >> 8);
        mem[0x0846] = (byte)(srcAddr & 0xff);
        mem[0x0847] = (byte)(srcAddr >> 8);
        Array.Copy(stream, 0, mem, StreamStart, len);

        // Two-byte load address $0801, followed by every byte from $0801 up to loadEnd - 1.
        var file = new byte[2 + (loadEnd - Load)];
        file[0] = (byte)(Load & 0xff);
        file[1] = (byte)(Load >> 8);
        Array.Copy(mem, Load, file, 2, loadEnd - Load);

        // The emulated stub must rebuild prg exactly, load address included. The error message
        // treats a mismatch as the expansion running into packed data that is not yet read.
        if (!Equal(EcaDecompressor.Decompress(file), prg))
            throw new NotSupportedException("ECA: input is not compressible within the in-place margin.");
        return file;
    }

    /// <summary>
    /// Greedy single pass: at each position it measures the run of equal bytes, capped at 8192.
    /// Runs long enough to pay off become fill or repeat tokens; other bytes collect in lits, which
    /// Flush writes as literal tokens before each run and at the end. A $00 terminator closes the
    /// stream.
    /// </summary>
    private static byte[] BuildStream(byte[] data)
    {
        var outp = new List<byte>();
        var lits = new List<byte>();

        // Writes the pending literals in chunks of at most 8192. Up to 31 bytes use the one-byte
        // $20+n token; longer chunks use $60+n and a low byte.
        void Flush()
        {
            for (int off = 0; off < lits.Count;)
            {
                int chunk = Math.Min(8192, lits.Count - off);
                // Chunks of 1–31 fit the five-bit count, so the n = 0 (256) form of $20 is never
                // produced here.
                if (chunk <= 31)
                {
                    outp.Add((byte)(0x20 | chunk));
                }
                else
                {
                    // Splits chunk into n1 and n2 in 1..256 so that n1*256 + n2 = chunk; e.g. 300
                    // gives n1 = 1 and n2 = 44, and 512 gives n1 = 1 and n2 = 256, which is
                    // written as low byte 0.
                    int n1 = (chunk - 1) >> 8, n2 = chunk - 256 * n1;
                    outp.Add((byte)(0x60 | n1));
                    outp.Add((byte)(n2 & 0xff));
                }
                for (int i = 0; i < chunk; i++)
                    outp.Add(lits[off + i]);
                off += chunk;
            }
            // Empties the buffer so the next literal group starts fresh.
            lits.Clear();
        }

        int p = 0, n = data.Length;
        while (p < n)
        {
            int b = data[p];
            int run = 1;
            // Counts the copies of b from p onwards, capped at 8192 so that one $80 token with its
            // 13-bit length can hold the whole run.
            while (p + run < n && data[p + run] == b && run < 8192)
                run++;

            bool special = b == 0x00 || b == 0xff;
            // $00 and $FF have one-byte fill tokens, so a run of 2 already saves space; other
            // bytes need a two-byte repeat token, so they need a run of 3. Shorter runs become
            // literals.
            if (special ? run >= 2 : run >= 3)
            {
                // Pending literals are written first so that the tokens stay in input order.
                Flush();
                int len = run;
                while (len > 0)
                {
                    // Zero and $FF runs are cut into fill tokens of at most 31 bytes each; e.g. 70
                    // zeros become $BF, $BF, $A8.
                    if (b == 0x00 || b == 0xff)
                    {
                        // fill tokens: $A0/$C0
                        int verb = b == 0x00 ? 0xa0 : 0xc0;
                        int l = Math.Min(31, len);
                        outp.Add((byte)(verb | l));
                        len -= l;
                    }
                    else if (len >= 4)
                    {
                        // repeat: $80 + 13-bit length, then the byte
                        int l = Math.Min(8192, len);
                        // Uses the same split as the literals; e.g. a run of 1000 gives $83, $E8,
                        // then the byte.
                        int n1 = (l - 1) >> 8, n2 = l - 256 * n1;
                        outp.Add((byte)(0x80 | n1));
                        outp.Add((byte)(n2 & 0xff));
                        outp.Add((byte)b);
                        len -= l;
                    }
                    else
                    {
                        // short repeat: $E0 + 5-bit length, then the byte
                        int l = Math.Min(31, len);
                        // A run of 4 or more is used up whole by the $80 branch, so for other
                        // bytes this branch only sees a run of exactly 3, giving $E3 and the byte.
                        outp.Add((byte)(0xE0 | l));
                        outp.Add((byte)b);
                        len -= l;
                    }
                }
                // Skips the whole run, since every byte of it is now encoded.
                p += run;
            }
            else
            {
                lits.Add((byte)b);
                p++;
            }
        }
        // Writes the trailing literals before the end token.
        Flush();
        outp.Add(0x00); // end
        return outp.ToArray();
    }

    /// <summary>
    /// Compares length first, then every byte.
    /// </summary>
    private static bool Equal(byte[] a, byte[] b)
    {
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++)
            if (a[i] != b[i]) return false;
        return true;
    }

    // BASIC line, relocator and decruncher; the six header bytes at $0842
    // are patched in by Compress, and the token stream follows at $0948.
    private static readonly byte[] Stub = new byte[]{
        0x0e,0x08,0xc7,0x07,0x9e,0x32,0x30,0x36,0x34,0x20,0x4d,0x43,0x00,0x00,0x00,
        0x78,0xa9,0x34,0x85,0x01,0xa2,0x05,0xbd,0x42,0x08,0x9d,0x2d,0x00,0xca,0x10,0xf7,
        0x9a,0xa0,0x00,0xc6,0x32,0xce,0x2c,0x08,0xb1,0x31,0x99,0x00,0x00,0xc8,0xd0,0xf8,0xa5,0x32,
        0xc9,0x08,0xd0,0xed,0xb9,0x48,0x08,0x99,0x00,0x01,0xc8,0xd0,0xf7,0x4c,0x00,0x01,
        0x08,0x08,0x88,0x60,0xb1,0xa8,0xb1,0x2f,0x2a,0x2a,0x2a,0x2a,0x29,0x07,0xaa,0xbd,
        0x1a,0x01,0x8d,0x18,0x01,0xb1,0x2f,0x29,0x1f,0xaa,0x20,0x22,0x01,0x4c,0xff,0x01,
        0xa4,0x43,0xab,0x79,0x58,0x3b,0x3f,0x29,0xe6,0x2f,0xd0,0x02,0xe6,0x30,0x60,0xb1,
        0x2f,0x20,0x22,0x01,0x91,0x2d,0xe6,0x2d,0xd0,0x02,0xe6,0x2e,0xca,0xd0,0xf5,0xf0,
        0xc5,0xa9,0x00,0xf0,0xef,0xa9,0xff,0xd0,0xeb,0xb1,0x2f,0x91,0x2d,0xe6,0x2f,0xd0,
        0x02,0xe6,0x30,0xe6,0x2d,0xd0,0x02,0xe6,0x2e,0xca,0xd0,0xed,0xf0,0xa8,0x20,0x71,
        0x01,0xb1,0x2f,0x20,0x22,0x01,0x91,0x2d,0xe6,0x2d,0xd0,0x02,0xe6,0x2e,0xca,0xd0,
        0xf5,0xc6,0x39,0x10,0xf1,0x30,0x8f,0x86,0x39,0xb1,0x2f,0xaa,0x4c,0x22,0x01,0x20,
        0x71,0x01,0xb1,0x2f,0x91,0x2d,0xe6,0x2f,0xd0,0x02,0xe6,0x30,0xe6,0x2d,0xd0,0x02,
        0xe6,0x2e,0xca,0xd0,0xed,0xc6,0x39,0x10,0xe9,0x4c,0x00,0x01,0x2c,0xda,0x01,0xa9,
        0x37,0x85,0x01,0x58,0x20,0x80,0x16,0x4c,0xae,0xa7,0xe0,0x00,0xf0,0xee,0xa9,0x03,
        0x2c,0xa9,0x08,0x85,0xff,0xb1,0x2f,0x91,0x2d,0xc8,0xc4,0xff,0xd0,0xf7,0x18,0xa5,
        0x2d,0x65,0xff,0x85,0x2d,0xa5,0x2e,0x69,0x00,0x85,0x2e,0xa0,0x00,0xca,0xd0,0xe5,
        0x18,0xa5,0x2f,0x65,0xff,0x85,0x2f,0xa5,0x30,0x69,0x00,0x85,0x30,0x4c,0x00,0x01,
        0xb9,0x00,0xef,0x99,0x00,0xff,0xc8,0xd0,0xf7,0xce,0xdc,0x01,0xce,0xdf,0x01,0xad,
        0xdf,0x01,0xc9,0xdf,0xd0,0xea,0x60,0x60,0x24,0x74,0x7d,0x7f,0x5f,0x5f,0x5d,0x5c,
        0x5c,0x75,0xd7,0xdf,0x47,0x17
    };
}

/// <summary>
/// Exact decompression of the ECA files this encoder produces, for the
/// encoder's own round-trip verification.
///
/// Emulates the stub: the header words and the token dispatch table are
/// read from the stub itself, the packed data is moved up so that it ends
/// at $FFFF, and the tokens are expanded forwards from the load address.
/// </summary>
public static class EcaDecompressor
{
    /// <summary>
    /// Loads prg at its own address in a 64 KB image and locates the stub. It then reads the header
    /// words and the eight routine bytes, relocates the packed data, and decodes tokens until an
    /// end routine. Last, it may replay a closing page move, and it returns a .prg holding
    /// everything from the original load address to the final write position.
    /// </summary>
    public static byte[] Decompress(byte[] prg)
    {
        if (prg is null || prg.Length < 330)
            throw new ArgumentException("not an ECA .prg (too short).", nameof(prg));

        int loadAddress = prg[0] | (prg[1] << 8);
        var mem = new byte[65536];
        // Bytes that would lie past $FFFF are dropped.
        int avail = Math.Min(prg.Length - 2, mem.Length - loadAddress);
        Array.Copy(prg, 2, mem, loadAddress, avail);

        // zp is where the header words are read from (for this encoder's files, the $0842 header);
        // body is the base for the routine table and the variant bytes.
        if (!FindBases(mem, out int zp, out int body))
            throw new NotSupportedException("ECA: decruncher stub not located.");

        // dst is the original load address where expansion starts, src the relocated stream start,
        // and moveEnd the end of the packed data as loaded.
        int dst = mem[zp + 0] | (mem[zp + 1] << 8);
        int src = mem[zp + 2] | (mem[zp + 3] << 8);
        int moveEnd = mem[zp + 4] | (mem[zp + 5] << 8);

        int decStart = dst;
        var routines = new byte[8];
        // One byte per value of a token's top three bits; the switch picks behaviour by these
        // bytes, not by the token itself.
        for (int y = 0; y < 8; y++)
            routines[y] = mem[body + 26 + y];

        // rr1, rr4 and tileY are group sizes for Tile, useTiles tests one stub byte, and the post*
        // values drive the optional move after decoding.
        int rr1 = mem[body + 169];
        int rr4 = mem[body + 172];
        bool useTiles = mem[body + 164] == 0xb1;
        int tileY = mem[body + 170];
        int postMoveOp = mem[body + 150];
        int postFromHi = mem[body + 220];
        int postToHi = mem[body + 223];
        int postEndHi = mem[body + 237];

        // move the packed data up so that it ends at $FFFF
        int moveLo = moveEnd & 0xff, moveHi = moveEnd >> 8;
        // Copies whole pages from the top down into $FF00, $FE00 and so on, keeping the low byte
        // of moveEnd; e.g. with moveEnd $1234 the first pass copies $1134–$1233 to $FF00–$FFFF,
        // and the last pass starts at $0834.
        int y1 = 0;
        do
        {
            moveHi = (moveHi - 1) & 0xff;
            y1 = (y1 - 1) & 0xff;
            int from = (moveHi << 8) | moveLo;
            int to = y1 << 8;
            for (int i = 0; i < 256; i++)
                mem[(to + i) & 0xffff] = mem[(from + i) & 0xffff];
        }
        while (moveHi != 0x08);

        // src and dst wrap at 16 bits; decoding stops only when an end routine sets end.
        bool end = false;
        do
        {
            int tok = mem[src];
            int idx = (tok >> 5) & 7;
            int n = tok & 31;
            src = (src + 1) & 0xffff;

            switch (routines[idx])
            {
                case 150: // end
                    end = true;
                    break;
                case 164: // tiles, or end when n is 0 without tiles
                    if (useTiles)
                    {
                        // With tiles, n = 0 means 256 repetitions; without them, n = 0 ends
                        // decoding and any other n repeats an rr1-byte group.
                        int reps = n == 0 ? 256 : n;
                        Tile(mem, ref src, ref dst, tileY, reps);
                    }
                    else if (n == 0)
                        end = true;
                    else
                        Tile(mem, ref src, ref dst, rr1, n);
                    break;
                case 171: // tiles
                    Tile(mem, ref src, ref dst, rr4, n == 0 ? 256 : n);
                    break;
                case 67: // literals, 1-byte length
                {
                    // n = 0 stands for 256, as in every one-byte count here.
                    int l = n == 0 ? 256 : n;
                    for (int i = 0; i < l; i++)
                    {
                        mem[dst] = mem[src];
                        dst = (dst + 1) & 0xffff;
                        src = (src + 1) & 0xffff;
                    }
                    break;
                }
                case 121: // literals, 2-byte length
                {
                    int lo = mem[src];
                    src = (src + 1) & 0xffff;
                    // The length is n*256 plus lo, with lo 0 meaning 256; e.g. $61 followed by $2C
                    // copies 300 bytes.
                    int l = (lo == 0 ? 256 : lo) + 256 * n;
                    for (int i = 0; i < l; i++)
                    {
                        mem[dst] = mem[src];
                        dst = (dst + 1) & 0xffff;
                        src = (src + 1) & 0xffff;
                    }
                    break;
                }
                case 88: // repeat a byte, 2-byte length
                {
                    int lo = mem[src];
                    src = (src + 1) & 0xffff;
                    int val = mem[src];
                    src = (src + 1) & 0xffff;
                    // Same length rule as the two-byte literals, and the fill byte follows the low
                    // byte.
                    int l = (lo == 0 ? 256 : lo) + 256 * n;
                    for (int i = 0; i < l; i++)
                    {
                        mem[dst] = (byte)val;
                        dst = (dst + 1) & 0xffff;
                    }
                    break;
                }
                case 41: // repeat a byte, 1-byte length
                {
                    int val = mem[src];
                    src = (src + 1) & 0xffff;
                    int l = n == 0 ? 256 : n;
                    for (int i = 0; i < l; i++)
                    {
                        mem[dst] = (byte)val;
                        dst = (dst + 1) & 0xffff;
                    }
                    break;
                }
                case 59: // byte $00
                {
                    int l = n == 0 ? 256 : n;
                    for (int i = 0; i < l; i++)
                    {
                        mem[dst] = 0;
                        dst = (dst + 1) & 0xffff;
                    }
                    break;
                }
                case 63: // byte $FF
                {
                    int l = n == 0 ? 256 : n;
                    for (int i = 0; i < l; i++)
                    {
                        mem[dst] = 0xff;
                        dst = (dst + 1) & 0xffff;
                    }
                    break;
                }
                default:
                    // A table byte that matches no known routine stops decoding.
                    throw new NotSupportedException(
                        $"ECA: unknown routine ${routines[idx]:X2} for token ${tok:X2}.");
            }
        }
        while (!end);

        // Without the closing move, the output ends where expansion stopped.
        int realTarget = dst;
        // When the stub byte at body+150 is $20, a page copy is replayed, moving pages down from
        // postFromHi until toHi reaches postEndHi.
        if (postMoveOp == 0x20)
        {
            int fromHi = postFromHi;
            int toHi = postToHi;
            do
            {
                for (int i = 0; i < 256; i++)
                    mem[((toHi << 8) + i) & 0xffff] = mem[((fromHi << 8) + i) & 0xffff];
                fromHi = (fromHi - 1) & 0xff;
                toHi = (toHi - 1) & 0xff;
            }
            while (toHi != postEndHi);

            // If the last write fell inside the moved source pages, the real end moved with them
            // by the same page distance.
            int pages = (postToHi - postEndHi) & 0xff;
            int lowStart = (postFromHi - pages + 1) << 8;
            int highEnd = (postFromHi + 1) << 8;
            int shift = ((postToHi - postFromHi) & 0xff) << 8;
            if (lowStart <= dst && dst <= highEnd)
                realTarget = dst + shift;
        }

        // The length wraps at 16 bits; e.g. decStart $0801 and a final position of $1000 give 2047
        // bytes.
        int len = (realTarget - decStart) & 0xffff;
        var outp = new byte[2 + len];
        outp[0] = (byte)(decStart & 0xff);
        outp[1] = (byte)(decStart >> 8);
        Array.Copy(mem, decStart, outp, 2, outp.Length - 2);
        return outp;
    }

    // Copies a group of size bytes from src to dst reps times.
    private static void Tile(byte[] mem, ref int src, ref int dst, int size, int reps)
    {
        // The group is read before any write, so overlapping src and dst ranges do not change what
        // is copied; src then moves past a single group.
        var group = new byte[size];
        for (int i = 0; i < size; i++)
            group[i] = mem[(src + i) & 0xffff];
        for (int rep = 0; rep < reps; rep++)
            for (int i = 0; i < size; i++)
            {
                mem[dst] = group[i];
                dst = (dst + 1) & 0xffff;
            }
        src = (src + size) & 0xffff;
    }

    /// <summary>
    /// Scans $0801–$08FF for two byte patterns; a match's second byte plus $0800 gives the base, a
    /// later match replaces an earlier one, and both patterns must be found.
    /// </summary>
    internal static bool FindBases(byte[] mem, out int zp, out int body)
    {
        zp = -1;
        body = -1;
        for (int a = 0x0801; a < 0x0900; a++)
        {
            if (mem[a] == 0xbd && mem[a + 2] == 0x08 && mem[a + 3] == 0x9d
                && mem[a + 4] == 0x2d && mem[a + 5] == 0x00)
                zp = mem[a + 1] | 0x0800;
            if (mem[a] == 0xb9 && mem[a + 2] == 0x08 && mem[a + 3] == 0x99
                && mem[a + 4] == 0x00 && mem[a + 5] >= 0x01 && mem[a + 5] <= 0x07)
                body = mem[a + 1] | 0x0800;
        }
        return zp >= 0 && body >= 0;
    }
}

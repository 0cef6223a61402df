using System.Collections.Generic;

namespace SixCrunch.Commodore.Rle;

/// <summary>Pack a control stream for the RLE-only loader. Each command:
/// $00 = end (emitted once at stream end), 1..127 = literal run of N followed by N bytes,
/// $81..$FF = run-fill of (command - 126) bytes, the fill value follows. Greedy: runs ≥ 3 first,
/// else accumulate literals up to the next run.</summary>
internal static class RleCompressor
{
    public static byte[] Compress(byte[] data)
    {
        // Empty input packs to the END command alone.
        if (data.Length == 0)
        {
            return new byte[] { 0x00 };
        }

        var body = new List<byte>(data.Length);
        int i = 0;
        while (i < data.Length)
        {
            // Runs of 3..129 equal bytes become a single fill command.
            int runLen = 1;
            while (i + runLen < data.Length && data[i + runLen] == data[i] && runLen < 129)
            {
                runLen++;
            }

            if (runLen >= 3)
            {
                // Fill command: run length + 126 ($81..$FF), then the fill byte.
                body.Add((byte)(runLen + 126));
                body.Add(data[i]);
                i += runLen;
                continue;
            }

            // Otherwise accumulate literals 1..127 until either the input ends or we hit a run ≥ 3.
            int litStart = i;
            int litCount = 0;
            while (i < data.Length && litCount < 127)
            {
                int run = 1;
                // A run of 3 breaks the literal block so the outer loop can emit it as a fill.
                if (i + 1 < data.Length)
                {
                    while (i + run < data.Length && data[i + run] == data[i] && run < 3)
                    {
                        run++;
                    }
                }

                if (run >= 3)
                {
                    break; // don't consume this byte; let the run loop above handle it next iteration
                }

                i++;
                litCount++;
            }

            if (litCount > 0)
            {
                body.Add((byte)litCount);
                for (int k = 0; k < litCount; k++)
                {
                    body.Add(data[litStart + k]);
                }
            }
        }

        body.Add(0x00); // END command for the decoder
        return body.ToArray();
    }
}

/// <summary>Inverse of <see cref="RleCompressor"/>: decodes the command stream until the 0x00 END
/// and returns the concatenated payload.</summary>
internal static class RleDecompressor
{
    public static byte[] Decompress(byte[] compressed)
    {
        var outBytes = new List<byte>(compressed.Length * 2);
        int pos = 0;
        while (pos < compressed.Length)
        {
            byte cmd = compressed[pos++];
            if (cmd == 0x00)
            {
                break;
            }

            if (cmd <= 127)
            {
                // A literal cut short by the end of input is kept as far as it goes.
                for (int k = 0; k < cmd && pos < compressed.Length; k++)
                {
                    outBytes.Add(compressed[pos++]);
                }
            }
            else
            {
                int runLen = cmd - 126;
                if (pos >= compressed.Length)
                {
                    break;
                }

                byte fill = compressed[pos++];
                for (int k = 0; k < runLen; k++)
                {
                    outBytes.Add(fill);
                }
            }
        }

        return outBytes.ToArray();
    }

    /// <summary>The largest amount by which the decoded output runs ahead of the consumed stream
    /// bytes at any point of the stream.</summary>
    public static int ComputeMaxSurplus(byte[] compressed)
    {
        int surplus = 0;
        int max = 0;
        int pos = 0;
        while (pos < compressed.Length)
        {
            byte cmd = compressed[pos++];
            if (cmd == 0x00)
            {
                break;
            }

            if (cmd <= 127)
            {
                for (int k = 0; k < cmd && pos < compressed.Length; k++)
                {
                    pos++;
                    surplus++;
                    // Takes the maximum of produced bytes minus consumed bytes, including the
                    // command bytes.
                    max = System.Math.Max(max, surplus - pos);
                }
            }
            else
            {
                int runLen = cmd - 126;
                // Steps over the fill byte; no bounds check, as pos is only counted.
                pos++;
                surplus += runLen;
                max = System.Math.Max(max, surplus - pos);
            }
        }

        return max;
    }
}

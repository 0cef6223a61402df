// Load-time predicates: hand-written recognisers that the constant-table
// signatures cannot express. Each one recognises a decruncher by the shape of
// its code, directly against a 64 KiB memory image.
using System;

namespace SixCrunch.Commodore.Unp64
{
    /// <summary>A load-time predicate hit: a name plus its reporting metadata.</summary>
    internal readonly record struct Unp64PredicateHit(string Name, int MatchedBytes, int CheckCount);

    internal static class Unp64Predicates
    {
        // byte-level helpers over the 64 KiB image (little-endian u32 reads)
        static bool U32(byte[] mem, int off, uint value, uint mask = 0xFFFFFFFF)
        {
            // Reads that run out of bounds return false instead of throwing, so scan offsets near
            // either end of the image are safe to probe.
            if (off < 0 || off + 4 > mem.Length) return false;
            uint v = (uint)(mem[off] | (mem[off + 1] << 8) | (mem[off + 2] << 16) | (mem[off + 3] << 24));
            return (v & mask) == value;
        }

        static bool B(byte[] mem, int off, byte value)
            => off >= 0 && off < mem.Length && mem[off] == value;

        /// <summary>
        /// This compares two image bytes with each other rather than with a constant. It is used
        /// where a decruncher's operand values vary between builds but must equal each other.
        /// </summary>
        static bool Same(byte[] mem, int a, int b)
            => a >= 0 && b >= 0 && a < mem.Length && b < mem.Length && mem[a] == mem[b];

        // Exomizer v3.0 / v3.02+: scans backwards from the end for the decruncher
        // tail preceded by a JMP ($4C), then counts an optional $8A and tells the
        // two versions apart by comparing the bytes in front of it.
        static Unp64PredicateHit? Exomizer3(byte[] mem, int start, int end)
        {
            // The scan runs from high addresses down, so the hit nearest the end of the program
            // wins. The lower bound start itself is never tested.
            for (int i = Math.Min(end, mem.Length - 8); i > start; --i)
            {
                if (!U32(mem, i, 0x100A8069u) || !U32(mem, i + 4, 0xD0FD060Fu)) continue;
                if (!B(mem, i - 6, 0x4C) || !B(mem, i - 4, 0x01)) continue;
                int m = i - 5;
                int matches = 2;
                // The optional 0x8A byte moves the comparison window down by one. This keeps the
                // same test working for both layouts.
                if (B(mem, m - matches, 0x8A)) matches++;
                // This guards against the lowest compared byte falling below address 0.
                if (m - matches - 3 < 0) continue;
                bool v30 = Same(mem, m - matches - 1, m - matches - 3)
                           && Same(mem, m - matches - 2, m - matches);
                return new Unp64PredicateHit(v30 ? "Exomizer v3.0" : "Exomizer v3.02+", 10, 4);
            }
            return null;
        }

        // Exomizer legacy: five decruncher-tail shapes (reported as 9 bytes / 3
        // checks) and three shapes followed by a JMP (10 bytes / 4 checks),
        // scanned backwards from the end.
        static Unp64PredicateHit? ExomizerLegacy(byte[] mem, int start, int end)
        {
            // Backward reads down to i - 19 depend on U32's bounds check when i is near the bottom
            // of the image.
            for (int i = Math.Min(end, mem.Length - 9); i > start; --i)
            {
                bool tail = (U32(mem, i, 0x4CF7D088u) && U32(mem, i - 13, 0xD034C0C8u))
                            || (U32(mem, i, 0x4CA7A438u) && U32(mem, i - 12, 0x799FA5AEu))
                            || (U32(mem, i, 0x4CECD08Au) && U32(mem, i - 19, 0xCECA0EB0u))
                            || (U32(mem, i, 0x4C00A0D3u) && U32(mem, i - 4, 0xD034C0C8u))
                            || (U32(mem, i, 0x4C00A0D2u) && U32(mem, i - 4, 0xD034C0C8u));
                // Every tail shape starts with its own 32-bit pattern at i and an anchor pattern
                // at a shape-specific negative offset. A 0x01 byte five bytes past i is also
                // required.
                if (tail && B(mem, i + 5, 0x01))
                    return new Unp64PredicateHit("Exomizer", 9, 3);

                if ((U32(mem, i, 0x8C00A0D2u) || U32(mem, i, 0x8C00A0D3u) || U32(mem, i, 0x8C00A0CFu))
                    && U32(mem, i - 4, 0xD034C0C8u) && B(mem, i + 6, 0x4C) && B(mem, i + 8, 0x01))
                    return new Unp64PredicateHit("Exomizer", 10, 4);
            }
            return null;
        }

        // ECA Compactor/Linker: probes a fixed window just above the BASIC start
        // for one of the known decruncher shapes.
        static Unp64PredicateHit? EcaCompactorLinker(byte[] mem, int start, int end)
        {
            // These are fixed absolute addresses just above 0x0801, so a file loaded elsewhere is
            // found only through the rebased stage-2 image.
            for (int i = 0x080D; i < 0x0830; i++)
            {
                if (!U32(mem, i + 58, 0x2A2A2A2Au)) continue;
                // The expected value depends on i, so this check follows the window as it slides.
                if ((U32(mem, i + 8, (uint)(765263922 + i)) && U32(mem, i + 12, 0xF710CA00u))
                    && ((U32(mem, i, 0x8434A000u, 0xF4FFF000u) && U32(mem, i + 4, 0xBD05A201u))
                        || (U32(mem, i, 0x04A27800u, 0xFFFFFF00u) && U32(mem, i + 4, 0xBDE80186u))
                        || (U32(mem, i - 3, 0x04A27800u, 0xFFFFFF00u) && U32(mem, i + 4, 0xBDE80186u))
                        || U32(mem, i - 3, 0x8D00A978u)))
                {
                    return new Unp64PredicateHit("Compactor / Linker ECA", 20, 5);
                }

                if (U32(mem, i + 2, 0x8534A978u) && B(mem, i - 3, 0xA0))
                    return new Unp64PredicateHit("Compactor / Linker ECA", 9, 3);

                if (U32(mem, i + 3, 0x8604A278u) && U32(mem, i + 10, 0x2D950842u))
                    return new Unp64PredicateHit("Compactor / Linker ECA", 12, 3);

                if (U32(mem, i, 0x9D085EBDu) && U32(mem, i - 6, 0x018534A9u))
                    return new Unp64PredicateHit("Compactor / Linker ECA", 12, 3);
            }
            return null;
        }

        internal delegate Unp64PredicateHit? Scanner(byte[] mem, int start, int end);

        // Scan order used by the identifier.
        internal static readonly Scanner[] All = { Exomizer3, ExomizerLegacy, EcaCompactorLinker };
    }
}

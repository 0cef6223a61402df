using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SixCrunch.Commodore.Unp64
{
    /// <summary>
    /// Program/stage identifier: guesses which protection, loader, cruncher or
    /// intro a C64 program is, using UNP64-style fingerprints (sets of byte checks
    /// against absolute C64 memory) applied to a static image of the file.
    /// </summary>
    public static class Unp64Identifier
    {
        /// <summary>Normal (BASIC) program start address; matches found only at this assumed base carry a "relocated build" penalty.</summary>
        public const int StandardLoadAddress = 2049;
        /// <summary>
        /// Lowest address a check can be confirmed at in a static image: below it
        /// lie the zero page and the stack.
        /// </summary>
        const int LowestLoadableAddress = 0x200;

        /// <summary>
        /// Minimum matched bytes before a partial match is reported (the semantic
        /// limit that stops structure-free tiny code from matching any file).
        /// </summary>
        public const int MinPartialMatchBytes = 12;

        /// <summary>
        /// Partial matching (one missed check) is allowed only for signatures with
        /// at least this many checks.
        /// </summary>
        const int MinChecksForPartial = 4;

        /// <summary>
        /// Identifies an in-memory PRG and returns the ranked guesses.
        /// </summary>
        /// <remarks>
        /// <para>
        /// 1. The file's own load address (its first two bytes) is used as the base
        /// of the memory image and every signature and predicate is tried.
        /// </para>
        /// 
        /// <para>
        /// 2. If enabled and the load address differs from the standard one, the
        /// data is rebased to <see cref="StandardLoadAddress"/> and the checks are
        /// replayed with a confidence penalty; only names not already found are added.
        /// </para>
        /// 
        /// <para>
        /// Confidence grows with the number of matched bytes; partial matches are
        /// penalised. Results are sorted best-first.
        /// </para>
        /// </remarks>
        public static IReadOnlyList<Unp64Identification> Identify(byte[] prg)
            => Identify(prg, Unp64IdentifyOptions.Default);

        /// <summary>
        /// Returns an empty list, never null, for a null array or one shorter than three bytes,
        /// since two header bytes plus at least one data byte are needed. A null options object
        /// falls back to the defaults.
        /// </summary>
        public static IReadOnlyList<Unp64Identification> Identify(byte[] prg, Unp64IdentifyOptions options)
        {
            var result = new List<Unp64Identification>();
            if (prg == null || prg.Length < 3) return result;
            options ??= Unp64IdentifyOptions.Default;

            // The load address is read little-endian. For example, a file starting 01 08 gives
            // 0x0801, which is 2049.
            int loadAddress = prg[0] | (prg[1] << 8);
            int imageLength = prg.Length - 2;

            // Stage 1: the file's own base address.
            byte[]? memory = ImageAt(prg, loadAddress);
            // This is null only when the load address leaves no room for data, for example load
            // address 0xFFFF with more than one payload byte.
            if (memory == null) return result;
            // The end address passed on is the unclamped base plus the payload length, so it can
            // exceed 0xFFFF when the image was truncated. The predicates clamp it to the memory
            // length themselves.
            result.AddRange(MatchAll(memory, options, loadAddress,
                loadAddress + imageLength, relocated: false));

            // Stage 2: relocation - assume the standard load address once.
            if (options.TryStandardBase && loadAddress != StandardLoadAddress)
            {
                // The standard-base image gets its own fresh 64 KiB buffer, so the stage-1 image
                // is never modified.
                byte[]? rebased = ImageAt(prg, StandardLoadAddress);
                if (rebased != null)
                    foreach (var hit in MatchAll(rebased, options, StandardLoadAddress,
                        StandardLoadAddress + imageLength, relocated: true))
                    {
                        // keep the stage-1 hit if the same name was found twice
                        if (!result.Any(r => r.Name == hit.Name)) result.Add(hit);
                    }
            }

            // Sorts by confidence descending, then by matched bytes descending, then by name in
            // ordinal order. The ordinal tie-break keeps the order stable across runs, because
            // List.Sort is not stable.
            result.Sort((a, b) =>
            {
                int c = b.Confidence.CompareTo(a.Confidence);
                if (c != 0) return c;
                c = b.MatchedBytes.CompareTo(a.MatchedBytes);
                return c != 0 ? c : string.CompareOrdinal(a.Name, b.Name);
            });

            return result;
        }

        public static IReadOnlyList<Unp64Identification> Identify(System.IO.Stream input)
            => Identify(input, Unp64IdentifyOptions.Default);

        public static IReadOnlyList<Unp64Identification> Identify(System.IO.Stream input, Unp64IdentifyOptions options)
        {
            if (input == null) throw new System.ArgumentNullException(nameof(input));
            // The whole stream is buffered, because the matching needs random access to the full
            // file.
            using var ms = new System.IO.MemoryStream();
            input.CopyTo(ms);
            return Identify(ms.ToArray(), options);
        }

        /// <summary>
        /// Copies the program's data segment to a fresh 64 KiB image at
        /// <paramref name="baseAddr"/>.
        /// </summary>
        static byte[]? ImageAt(byte[] prg, int baseAddr)
        {
            // The image is always a full 65536 bytes, so signature addresses index it directly as
            // absolute machine addresses. Bytes not covered by the file stay zero.
            var mem = new byte[1 << 16];
            int payload = prg.Length - 2;
            // Data that would run past 0xFFFF is cut off rather than wrapped to address zero. For
            // example, base 0xFF00 with 0x200 payload bytes keeps only 0x100 of them.
            if (baseAddr + payload > mem.Length) payload = mem.Length - baseAddr;
            if (payload <= 0) return null;
            System.Array.Copy(prg, 2, mem, baseAddr, payload);
            return mem;
        }

        /// <summary>
        /// The whole signature set against one memory image, plus the
        /// hand-written load-time predicates in <see cref="Unp64Predicates"/>.
        /// </summary>
        static List<Unp64Identification> MatchAll(byte[] mem, Unp64IdentifyOptions options,
            int baseAddr, int endAddr, bool relocated)
        {
            var result = new List<Unp64Identification>();
            var sigs = Unp64Signatures.All;
            for (int si = 0; si < sigs.Length; si++)
            {
                // Inert is indexed in step with Unp64Signatures.All, so both must come from the
                // same array order.
                if (Inert[si]) continue;  // unsatisfiable / emulation-only (see below)
                var (name, checks) = sigs[si];
                // A signature with fewer than four checks must match exactly even when partial
                // matching is on. Otherwise one miss out of two or three checks would leave too
                // little evidence.
                bool allowPartial = options.AllowPartial && checks.Length >= MinChecksForPartial;
                int allowedMisses = allowPartial ? 1 : 0;

                int matchedBytes = 0, missed = 0;
                bool ok = true;
                foreach (var (addr, n, value, mask) in checks)
                {
                    // A check that would read past the end of the image counts as a miss, not as
                    // an error.
                    bool pass = addr >= 0 && addr + n <= mem.Length;
                    if (pass)
                    {
                        uint got = 0;
                        // The n bytes are assembled little-endian, with the first byte lowest.
                        // This assumes n is at most 4, because the value is a 32-bit uint.
                        for (int i = 0; i < n; i++) got |= (uint)mem[addr + i] << (8 * i);
                        pass = (got & mask) == value;
                    }

                    // Only bytes from passing checks count toward matchedBytes, so a miss also
                    // lowers the confidence.
                    if (pass) matchedBytes += n;
                    else if (++missed > allowedMisses) { ok = false; break; }
                }
                if (!ok) continue;
                // A partial match is kept only if at least MinPartialMatchBytes bytes matched. An
                // exact match has no byte minimum.
                if (missed > 0 && matchedBytes < MinPartialMatchBytes) continue;

                // Known aliases: the depackable codec behind a builder/packer name
                // (e.g. a "Dali" build is ZX0).
                var (codecId, depacks, note) = ResolveAlias(name);

                // confidence: exact match grows with matched bytes; partials are penalised
                double c = System.Math.Min(0.98, 0.50 + 0.06 * matchedBytes);
                // The penalties add up. For example, a 10-byte partial match at the relocated base
                // scores min(0.98, 0.50 + 0.60) - 0.35 - 0.25 = 0.38. The clamp then keeps results
                // within 0.05 to 0.98.
                if (missed > 0) c -= 0.35;
                if (relocated) c -= 0.25;
                result.Add(new Unp64Identification
                {
                    Name = name,
                    Confidence = System.Math.Clamp(c, 0.05, 0.98),
                    MatchedBytes = matchedBytes,
                    CheckCount = checks.Length,
                    MissedChecks = missed,
                    Partial = missed > 0,
                    Relocated = relocated,
                    AssumedLoadAddress = baseAddr,
                    CodecId = codecId,
                    CodecDepacksThis = depacks,
                    CodecNote = note,
                });
            }

            foreach (var p in Unp64Predicates.All)
            {
                var hit = p(mem, baseAddr, endAddr);
                if (hit is not Unp64PredicateHit h) continue;

                // Predicate hits never count as partial, so they take only the relocation penalty.
                // For example, 10 bytes at the file's own base gives 0.98.
                double c = System.Math.Min(0.98, 0.50 + 0.06 * h.MatchedBytes) - (relocated ? 0.25 : 0);
                var (codecId, depacks, note) = ResolveAlias(h.Name);
                result.Add(new Unp64Identification
                {
                    Name = h.Name,
                    Confidence = System.Math.Clamp(c, 0.05, 0.98),
                    MatchedBytes = h.MatchedBytes,
                    CheckCount = h.CheckCount,
                    Relocated = relocated,
                    AssumedLoadAddress = baseAddr,
                    CodecId = codecId, CodecDepacksThis = depacks, CodecNote = note,
                });
            }
            return result;
        }

        /// <summary>Number of static signatures loaded.</summary>
        public static int SignatureCount => Unp64Signatures.All.Length;

        /// <summary>
        /// Whether a fingerprint carries an internal contradiction: two checks
        /// rule on the same address and operand length with value/mask patterns
        /// that no byte value can satisfy at once. Such a signature can never
        /// match anything and is excluded from identification.
        /// </summary>
        internal static bool IsUnsatisfiable((int Address, int Length, uint Value, uint Mask)[] checks)
        {
            // Only pairs with the same address and length are compared, so overlapping checks of
            // different widths are not cross-checked. Two bits conflict only where both masks care
            // about them.
            for (int i = 0; i < checks.Length; i++)
            {
                for (int j = i + 1; j < checks.Length; j++)
                {
                    if (checks[i].Address != checks[j].Address
                        || checks[i].Length != checks[j].Length) continue;
                    uint care = checks[i].Mask & checks[j].Mask;
                    if ((checks[i].Value & care) != (checks[j].Value & care)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Whether the fingerprint has a check that can never hold in a static
        /// image: a read at an address below $0200 (zero page / stack). Only a
        /// running machine holds meaningful values there.
        /// </summary>
        internal static bool RequiresEmulation((int Address, int Length, uint Value, uint Mask)[] checks)
        {
            // Any single low-address check marks the whole signature as emulation-only.
            foreach (var c in checks)
                if (c.Address < LowestLoadableAddress) return true;
            return false;
        }

        // the two flag arrays, classified once instead of re-walked every call,
        // and the inert set (either flag) that Identify skips
        static readonly bool[] EmulationOnly = Unp64Signatures.All.Select(s => RequiresEmulation(s.Checks)).ToArray();
        static readonly bool[] Unsatisfiable = Unp64Signatures.All.Select(s => IsUnsatisfiable(s.Checks)).ToArray();
        static readonly bool[] Inert = EmulationOnly.Select((e, i) => e || Unsatisfiable[i]).ToArray();

        /// <summary>
        /// Number of signatures that can match a static file, i.e. neither
        /// emulation-only (<see cref="RequiresEmulation"/>) nor unsatisfiable
        /// (<see cref="IsUnsatisfiable"/>).
        /// </summary>
        public static int StaticSignatureCount { get; } = Inert.Count(x => !x);   // satisfiable in a static file
        public static int EmulationOnlySignatureCount { get; } = EmulationOnly.Count(x => x);
        /// <summary>Check names of the emulation-only signatures (for reports).</summary>
        public static IReadOnlyList<string> EmulationOnlySignatureNames { get; }
            = Unp64Signatures.All.Where((_, i) => EmulationOnly[i]).Select(x => x.Name).ToArray();
        /// <summary>Check names of the signatures a static file can never satisfy (for reports).</summary>
        public static IReadOnlyList<string> UnsatisfiableSignatureNames { get; }
            = Unp64Signatures.All.Where((_, i) => Unsatisfiable[i]).Select(x => x.Name).ToArray();

        /// <summary>
        /// Maps a detected packer name to the codec id that decodes it, whether that
        /// codec unpacks this self-extractor directly, and a note for reports.
        /// </summary>
        internal static (string CodecId, bool DepacksThis, string Note) ResolveAlias(string name)
        {
            // The order of tests matters: the first matching rule wins. For example, a name
            // containing both "Dali" and "Exomizer" maps to exomizer.
            if (name.StartsWith("Time Cruncher v5.", System.StringComparison.Ordinal)
                || name.Equals("v5.x Generic Hack Time Cruncher", System.StringComparison.Ordinal)
                || name.Equals("v5.x SupraCompactor Time Cruncher", System.StringComparison.Ordinal))
                return ("timecrunch5", true, "native Time Cruncher v5 decoder (unpacks this self-extractor)");
            // A v4-family name containing "header" skips this rule and continues down the later
            // checks.
            if ((name.StartsWith("Time Cruncher v4.", System.StringComparison.Ordinal)
                 || name.StartsWith("v4.2 Triad", System.StringComparison.Ordinal)
                 || name.StartsWith("v4.2 Generic Hack", System.StringComparison.Ordinal))
                && !name.Contains("header"))   // header variant falls through
                return ("timecrunch4", true, "native Time Cruncher v4 decoder (unpacks this self-extractor)");
            // ECA Compactor / Linker family
            if (name.Equals("Compactor / Linker ECA", System.StringComparison.Ordinal))
                return ("eca", true, "native ECA Compactor/Linker decoder (unpacks this self-extractor)");
            if (name.Equals("ECA / old?", System.StringComparison.Ordinal))
                return ("ecaold", true, "native decoder for the old ECA packer (unpacks this self-extractor)");
            // exomizer family (same payload everywhere)
            if (name.StartsWith("Exomizer", System.StringComparison.Ordinal))
                return ("exomizer", false, "same algorithm as codec 'exomizer' (raw exoraw bitstream); this is the C64 self-extractor form, not directly depackable");
            // The depacksThis value of false means the codec understands the payload but cannot
            // take this self-extracting file as input.
            if (name.StartsWith("PUCrunch", System.StringComparison.Ordinal))
                return ("pucrunch", false, "same algorithm as codec 'pucrunch' (raw -c0 \"pu\" stream); this is the C64 self-extractor form, not directly depackable");
            // Time Cruncher v3 sub-formats handled by the native timecrunch3 decoder
            if (name.Equals("Time Cruncher v3.3", System.StringComparison.Ordinal)
                || name.StartsWith("v3.x HTL", System.StringComparison.Ordinal)
                || name.StartsWith("v3.x FBI", System.StringComparison.Ordinal)
                || name.StartsWith("v3.x Fast Pack'Em", System.StringComparison.Ordinal)
                || name.StartsWith("v3.1 +", System.StringComparison.Ordinal))
                return ("timecrunch3", true, "native Time Cruncher v3 decoder (TC3.3-core grammar)");
            if (name.StartsWith("v3.x TDF", System.StringComparison.Ordinal)
                || name.StartsWith("v3.x ATC", System.StringComparison.Ordinal)
                || name.StartsWith("v3.x HSCG", System.StringComparison.Ordinal)
                || name.StartsWith("v3.x Unknown", System.StringComparison.Ordinal))
                return ("timecrunch3", true, "native Time Cruncher v3 decoder (TDF/ATC/HSCG grammar)");
            if (name.Equals("Time Cruncher Generic Hack", System.StringComparison.Ordinal))
                return ("timecrunch3", true, "native Time Cruncher v3 decoder (Generic Hack clones)");
            if (name.Equals("Time Cruncher v3.0", System.StringComparison.Ordinal))
                return ("timecrunch3", true, "native Time Cruncher v3.0 decoder (forward LZ)");
            if (name.StartsWith("v3.x Agile", System.StringComparison.Ordinal))
                return ("timecrunch3", true, "native Time Cruncher v3 decoder (Agile sub-grammar)");
            if (name.StartsWith("v3.1 S451", System.StringComparison.Ordinal)
                || name.StartsWith("v3.x Ikari", System.StringComparison.Ordinal))
                return ("timecrunch3", true, "native Time Cruncher v3 decoder (S451/Ikari forward LZ)");
            // CruelCrunch family ('header' variants excluded)
            if (name.IndexOf("CruelCrunch", System.StringComparison.Ordinal) >= 0
                && name.IndexOf("header", System.StringComparison.OrdinalIgnoreCase) < 0)
                return ("cruelcrunch", false, "same $0100-core LZ as codec 'cruelcrunch', which decodes the reference-family build byte-exact (it detects and self-validates those files directly); other sub-builds are rejected cleanly");
            // SledgeHammer family handled by the native sledgehammer decoder
            if (name.Equals("SledgeHammer v1.0", System.StringComparison.Ordinal)
                || name.Equals("SledgeHammer v1.1", System.StringComparison.Ordinal)
                || name.Equals("SledgeHammer v2.0", System.StringComparison.Ordinal)
                || name.Equals("SledgeHammer v2.3", System.StringComparison.Ordinal)
                || name.Equals("SledgeHammer v3.0", System.StringComparison.Ordinal)
                || name.Equals("v2.x / Trap SledgeHammer", System.StringComparison.Ordinal))
                return ("sledgehammer", true, "native SledgeHammer decoder (unpacks this self-extractor)");
            if (name.StartsWith("Byte Boiler", System.StringComparison.Ordinal))
                return ("byteboiler", true, "native Byte Boiler decoder (unpacks this self-extractor)");
            // Exploding Cruncher family (inverting bitstream decoder)
            if (name.StartsWith("Exploding Cruncher v2", System.StringComparison.Ordinal)
                || name.Equals("Exploding Faces v2.x", System.StringComparison.Ordinal))
                return ("exploding", true, "native Exploding Cruncher v2 decoder (unpacks this self-extractor)");
            // remaining byteboozer payload
            if (name.Equals("Byte Boozer v2.0", System.StringComparison.Ordinal))
                return ("bb2", false, "same algorithm as codec 'bb2' (ByteBoozer2 raw stream); this is the C64 self-extractor form, not directly depackable");
            // ZX0 embedded forms (salvador encoder)
            if (name.StartsWith("ZX0 v", System.StringComparison.Ordinal)
                || name.IndexOf("Dali", System.StringComparison.Ordinal) >= 0)
                return ("zx0", false, "same algorithm as codec 'zx0' (raw ZX0 bitstream; 'salvador' is the matching encoder); this is the C64 self-extractor form, not directly depackable");
            // TSCrunch payload
            if (name.StartsWith("TS Crunch v", System.StringComparison.Ordinal))
                return ("tscrunch", false, "same algorithm as codec 'tscrunch' (raw TSCrunch stream); this is the C64 self-extractor form, not directly depackable");
            // Unknown names get a null codec id and a null note even though the tuple elements are
            // non-nullable strings. Callers must check for null.
            return (null, false, null);
        }
    }
}

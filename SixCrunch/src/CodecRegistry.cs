namespace SixCrunch;

/// <summary>A detected codec with a confidence in [0,1] and a machine-readable reason.</summary>
public sealed record CodecMatch
{
    /// <summary>The codec that matched.</summary>
    public required ICodec Codec { get; init; }

    /// <summary>How confident the codec is about this match. [0,1].</summary>
    public double Confidence { get; init; }

    /// <summary>Machine-readable text explaining the match, as reported by the codec.</summary>
    public string? Reason { get; init; }
}

/// <summary>
/// The single list of every codec the library knows about.
/// </summary>
/// <remarks>
/// Construct-then-validate in the constructor: a duplicate id is a programmer
/// error, so it surfaces the instant the registry is built rather than at
/// lookup time. <see cref="Detect"/> sniffs a seekable stream and always
/// restores its position before returning. <see cref="Default"/> holds
/// every codec the library ships.
/// </remarks>
public sealed class CodecRegistry
{
    private readonly List<ICodec> _codecs;
    private readonly Dictionary<string, ICodec> _byId;

    /// <summary>Builds a registry from <paramref name="codecs"/>.</summary>
    /// <exception cref="InvalidOperationException">Two codecs share an id.</exception>
    public CodecRegistry(IEnumerable<ICodec> codecs)
    {
        // Copying the sequence fixes registration order, so later changes to the caller's
        // collection cannot alter it and the codecs are walked only once.
        _codecs = new List<ICodec>(codecs);
        // Ids are matched ignoring case, so "EXEPACK" and "exepack" count as the same id, both for
        // the duplicate check and for lookups.
        _byId = new Dictionary<string, ICodec>(StringComparer.OrdinalIgnoreCase);
        foreach (var codec in _codecs)
        {
            // A duplicate is rejected rather than letting the later codec silently replace the
            // earlier one.
            if (_byId.ContainsKey(codec.Descriptor.Id))
                throw new InvalidOperationException(
                    $"duplicate codec id '{codec.Descriptor.Id}'.");
            _byId[codec.Descriptor.Id] = codec;
        }
    }

    /// <summary>Every registered codec, in registration order.</summary>
    public IReadOnlyList<ICodec> All => _codecs;

    /// <summary>Returns the codec with the given id, or <c>null</c> if absent.</summary>
    public ICodec? ById(string id) =>
        id != null && _byId.TryGetValue(id, out var codec) ? codec : null;

    /// <summary>
    /// The eager signature sweep. Asks every <see cref="IDetectable"/> codec
    /// whether <paramref name="input"/> looks like one of its payloads, then
    /// restores the stream position. Results come back ranked by confidence.
    /// </summary>
    public IEnumerable<CodecMatch> Detect(Stream input)
    {
        // The argument checks run when Detect is called, not on first enumeration, because the
        // method returns a filled list rather than yielding.
        if (input == null) throw new ArgumentNullException(nameof(input));
        if (!input.CanSeek)
            throw new ArgumentException("detection needs a seekable stream (sniff-and-rewind).",
                                        nameof(input));

        var matches = new List<CodecMatch>();
        // Detection starts wherever the caller left the stream, not at zero, so a payload embedded
        // after a prefix can still be sniffed.
        long start = input.Position;
        foreach (var codec in _codecs)
        {
            if (codec is not IDetectable detectable)
                continue;
            // Each codec gets a rewind because an earlier TryDetect may have read to the end of
            // the stream.
            input.Position = start;
            // A codec that reports success with a zero or negative confidence is dropped, so every
            // returned match has a confidence above 0.
            if (detectable.TryDetect(input, out double confidence, out string? reason) &&
                confidence > 0)
            {
                matches.Add(new CodecMatch
                {
                    Codec = codec,
                    Confidence = confidence,
                    Reason = reason,
                });
            }
        }
        // Rewinding once more leaves the caller at the starting position even when the last codec
        // moved it.
        input.Position = start;

        // Highest confidence comes first, for example 0.9 before 0.5; List.Sort is not stable, so
        // the order of equal confidences is not guaranteed to follow registration order.
        matches.Sort((a, b) => b.Confidence.CompareTo(a.Confidence));
        return matches;
    }

    /// <summary>
    /// Every codec the library ships. Kept as a method so the default registry
    /// stays one line; the list is the single place a new codec is wired in.
    /// </summary>
    private static IEnumerable<ICodec> BuiltIn() => new ICodec[]
    {
        new Dos.LzeCodec(),
        // ---- Commodore compressors ------------------------------------
        new Commodore.Zx0Codec(),
        new Commodore.SalvadorCodec(),
        new Commodore.ExomizerCodec(), new Commodore.PucrunchCodec(),
        new Commodore.Bb2Codec(), new Commodore.Lzsa2Codec(),
        new Commodore.TsCrunchCodec(),
        new Commodore.RleCodec(), new Commodore.LynxCodec(),
        // ---- Commodore multi-file / container formats -----------------
        new Commodore.ArcCodec(), new Commodore.ZipCodeCodec(),
        new Commodore.D64Codec(),
        new Commodore.LhaCodec(),
        new Commodore.WraptorCodec(),
        new Commodore.ArkiveCodec(), new Commodore.LibraryCodec(),
        new Commodore.SpyCodec(), new Commodore.TimeCruncherCodec(),
        new Commodore.TimeCruncher4Codec(), new Commodore.TimeCruncher3Codec(),
        new Commodore.EcaCodec(),
        new Commodore.EcaOldCodec(),
        // ---- Common container codecs -----------------------------------
        new Common.DeflateCodec(),
        new Common.GzipCodec(),
        new Common.ZlibCodec(),
        new Common.ZipCodec(),
        new Common.CompressCodec(),
        new Common.ZooCodec(),
        // ---- DOS executable packers ------------------------------------
        new Dos.LzexeCodec(),
        new Dos.ExepackCodec(),
        new Dos.PkliteCodec(),
        // ---- Amiga compressors -----------------------------------------
        new Amiga.PowerPackerCodec(), new Amiga.StoneCrackerCodec(),
        new Amiga.MmcmpCodec(), new Amiga.XpkCodec(),
        new Amiga.ImploderCodec(),
        new Amiga.LhaArchiveCodec(),
        new Amiga.CrunchManiaCodec(),
        new Amiga.RncCodec(),
        new Amiga.AdfCodec(),
        // ---- Further Commodore crunchers -------------------------------
        new Commodore.CruelCrunchCodec(),
        new Commodore.SledgeHammerCodec(),
        // new Commodore.ByteBoilerCodec(),
        new Commodore.ExplodingCodec(),
    };

    /// <summary>The registry of every codec the library ships, assembled once.</summary>
    public static CodecRegistry Default { get; } = new(BuiltIn());
}

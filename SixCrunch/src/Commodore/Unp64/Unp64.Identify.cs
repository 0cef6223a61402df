namespace SixCrunch.Commodore.Unp64;

/// <summary>Tunings for fingerprint identification.</summary>
public sealed record Unp64IdentifyOptions() {
	/// <summary>Use the full <see cref="Unp64.Formats.Standard"/> entry when it is a reasonable base for this codec.</summary>
	public bool TryStandardBase { get; init; } = true;

	/// <summary>Allow a <b>partial</b> match when no full signature matched: at least two checks
	/// at the codec's absolute basement, and no contradictions. Lower confidence, and
	/// <see cref="Unp64Identification.Partial"/> distinguishes it. On by default — almost every
	/// modern sfx is absolute-based, so leaving it off makes <see cref="Unp64.Identify"/>
	/// useless for the common case.</summary>
	public bool AllowPartial { get; init; } = true;

	/// <summary>Defaults.</summary>
	public static readonly Unp64IdentifyOptions Default = new();
}

/// <summary>Outcome of fingerprint identification.</summary>
public sealed record Unp64Identification {
	/// <summary>Matched <see cref="Unp64.Formats"/> entry name, or <c>null</c> if nothing scored above zero.</summary>
	public required string? Name { get; init; }

	/// <summary>A 0..1-ish score: fraction-weighted matched checks, discounted per mismatch.
	/// Not a probability — a ranking thermometer for the user.</summary>
	public double Confidence { get; init; }

	/// <summary>Total bytes matched by the winning signature (sum over checks).</summary>
	public int MatchedBytes { get; init; }

	/// <summary>Checks in the signature that could actually be evaluated against the stream.</summary>
	public int CheckCount { get; init; }

	/// <summary>Checks that ran off the end of the stream (short stream → checks skipped, not failed).</summary>
	public int MissedChecks { get; init; }

	/// <summary><c>true</c> when the winning signature was discovered by this philosophy, not copied from the table — see <see cref="Unp64.Formats.Philosophy"/>.</summary>
	public bool Partial { get; init; }

	/// <summary><c>true</c> when the identification came from the <b>relocated</b> probe — the stream's
	/// load address was <i>decoded</i> from its prologue rather than assumed from a prior. The head of
	/// such a sfx is position-independent 6502 code (a depacker that computes its own run address from
	/// the fetch pointer), so running it is the one way to learn <i>where</i> it will run and therefore
	/// what its absolute matcher is indexed against. This is the only reliable signal for <c>$FE-SCC</c>:
	/// it is equally idempotent in the raw and primed philosophies by construction, so neither can
	/// separate it from the class it belongs to, while the offsets the decoded address produces can —
	/// and those offsets are what make the instance usable (<see cref="Unp64.CheckDecodedOffsets"/>).
	/// The token is <c>Reloc(&lt;addr&gt;)</c>, appended like <see cref="Unp64.Formats.SmartCodec.OfTraits"/>'s.</summary>
	public bool Relocated { get; init; }

	/// <summary>The Commodore load address the call assumed — so the caller knows which prior the result rests on.</summary>
	public int AssumedLoadAddress { get; init; }

	/// <summary>Id of the <see cref="Unp64.Codecs"/> entry matching this format — pass straight to
	/// <see cref="Unp64.Codec.Get"/> or <c>Unp.Decoder(codecId: ..)</c>. <c>null</c> = no dedicated engine,
	/// so <see cref="Unp64.Decoder"/> fails unless the caller brings their own codec.</summary>
	public string? CodecId { get; init; }

	/// <summary>Whether <see cref="CodecId"/>'s engine is known to round-trip this format — the decoder's
	/// actual contract is <i>bit-exact re-pack</i>, so this is engine-dependent. <c>false</c> means the
	/// engine is a lookalike (identical preamble, diverging body): it re-packs to the wrong bits. Read
	/// <see cref="CodecNote"/> for the measured nuance, which is rarely a flat yes/no.</summary>
	public bool CodecDepacksThis { get; init; }

	/// <summary><see cref="Unp64.Codec.Note"/> — what the registry measured about how well <see cref="CodecId"/>'s engine covers <b>this</b> format.</summary>
	public string? CodecNote { get; init; }
}

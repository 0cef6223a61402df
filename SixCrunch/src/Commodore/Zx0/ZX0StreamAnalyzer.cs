/*
 * Decodes a compressed stream's command sequence without producing output: `Analyze` walks the
 * bits with a `BitReader`, counts literal runs, new-offset matches and repeat matches, and returns
 * their totals, ranges and the largest lead of output over input in a `StreamStats`. The loop
 * follows the grammar the stream uses. The first command is an unflagged literal. After a literal,
 * one bit picks a new match (1) or a repeat match (0). After any match, one bit picks a new match
 * (1) or a literal (0).
 */
namespace SixCrunch.Commodore.Zx0;

/// <summary>
/// Reads a compressed stream and decodes the *command skeleton* — the sizes
/// and offsets of each token — without producing output bytes. This answers
/// "what did the compressor decide?" rather than "what data did it compress?"
/// </summary>
public static class ZX0StreamAnalyzer {
	/// <summary>
	/// Filled once by `Analyze`. Each min and max is 0 when its command kind never occurred, so a
	/// zero length here means "none", not a zero-length token.
	/// </summary>
	public sealed class StreamStats {
		public int DecompressedSize { get; init; }
		public int CompressedSize { get; init; }

		public int LiteralRuns { get; init; }
		public int LiteralBytes { get; init; }

		public int NewMatchCount { get; init; }
		public int NewMatchBytes { get; init; }
		public int NewMatchMinOff { get; init; }
		public int NewMatchOffsetSum { get; init; }
		public int NewMatchMaxOff { get; init; }
		public int NewMatchMinLen { get; init; }
		public int NewMatchMaxLen { get; init; }

		public int RepMatchCount { get; init; }
		public int RepMatchBytes { get; init; }
		public int RepMatchMinLen { get; init; }
		public int RepMatchMaxLen { get; init; }

		/// <summary>
		/// Largest value of output bytes produced minus input bytes consumed, sampled after each
		/// literal byte and after each command.
		/// </summary>
		public int MaxSurplus { get; init; }

		/// <summary>
		/// Compressed size as a percentage of decompressed size, e.g. 600 → 1000 bytes gives 60.0.
		/// </summary>
		public double Ratio => CompressedSize == 0 ? 0 : (100.0 * CompressedSize / DecompressedSize);
		public int TotalCommands => LiteralRuns + NewMatchCount + RepMatchCount;

		public void Print(TextWriter w) {
			w.WriteLine($"  compressed   {CompressedSize} bytes → {DecompressedSize} bytes  ({Ratio:F1}%)");
			w.WriteLine($"  commands     {TotalCommands} total  ({LiteralRuns} literal runs, {NewMatchCount} new-match, {RepMatchCount} rep-match)");
			w.WriteLine($"  literals     {LiteralRuns,6} runs    · {LiteralBytes,8} raw bytes  ({(DecompressedSize > 0 ? 100.0 * LiteralBytes / DecompressedSize : 0):F1}% of output)");
			if (NewMatchCount > 0) {
				int avgLen = NewMatchCount > 0 ? NewMatchBytes / NewMatchCount : 0;
				w.WriteLine($"  new-match    {NewMatchCount,6} matches · offset ${NewMatchMinOff:X4}–${NewMatchMaxOff:X4}  · length {NewMatchMinLen}–{NewMatchMaxLen} avg {avgLen}");
			} else {
				w.WriteLine($"  new-match    {NewMatchCount,6} matches");
			}
			if (RepMatchCount > 0) {
				int avgLen = RepMatchBytes / RepMatchCount;
				w.WriteLine($"  rep-match    {RepMatchCount,6} matches · length {RepMatchMinLen}–{RepMatchMaxLen} avg {avgLen}");
			} else {
				w.WriteLine($"  rep-match    {RepMatchCount,6} matches");
			}
			w.WriteLine($"  max surplus  {MaxSurplus} bytes");
		}
	}

	/// <summary>
	/// Walk the stream and emit signal statistics.
	/// The stream must be on the raw form (inverted flags, offsets not terminator-normalised).
	/// </summary>
	public static StreamStats Analyze(byte[] compressed, bool inverted = true) {
		var r = new BitReader(compressed, inverted);
		int outputPos = 0;       // decompressed position (same as decompressor's output pos)
		int maxSurplus = 0;
		int lastOffset = 1;
		// The stream opens with a literal that has no flag bit, so the first pass skips the flag
		// read.
		bool awaitingFlag = true;

		// ── counters ──
		int litRuns = 0, litBytes = 0;
		int nmCount = 0, nmBytes = 0, nmOffsets = 0;
		int nmMinOff = int.MaxValue, nmMaxOff = 0;
		int nmMinLen = int.MaxValue, nmMaxLen = 0;
		int rmCount = 0, rmBytes = 0;
		int rmMinLen = int.MaxValue, rmMaxLen = 0;

		// Exits only when the offset high part reads 256, the terminator.
		while (true) {
			bool isMatch;
			if (awaitingFlag) {
				awaitingFlag = false;
				isMatch = false;
			} else {
				isMatch = (r.ReadBit() == 1);
			}

			int runLen;

			if (!isMatch) {
				int len = r.ReadGamma();
				litRuns++; litBytes += len;
				for (int i = 0; i < len; i++) {
					r.ReadByte();
					outputPos++;
					// Sampled per byte, because the reader and the output advance together inside
					// a literal run.
					maxSurplus = Math.Max(maxSurplus, outputPos - r.BytePosition);
				}
				// A literal is never followed by another literal. This bit chooses between a new
				// match and a repeat match.
				isMatch = (r.ReadBit() == 1);
			}

			if (isMatch) {
				int hi = r.ReadOffsetHighByte();
				if (hi == 256) break; // terminator
				hi--;                               // 1-indexed → 0-indexed

				byte lo = r.ReadByte();
				// bit 0 of lo is the first bit of the length gamma
				int offLow = 127 - (lo >> 1);
				lastOffset = ((hi << 7) | offLow) + 1;
				int bit0 = lo & 1;

				// The spare low bit of the offset byte begins the length code, so the reader
				// continues the gamma from it. The payload is one less than the length.
				int payload = r.ReadGammaPrefix(bit0);
				runLen = payload + 1;

				nmCount++; nmBytes += runLen; nmOffsets += lastOffset;
				if (lastOffset < nmMinOff) nmMinOff = lastOffset;
				if (lastOffset > nmMaxOff) nmMaxOff = lastOffset;
				if (runLen < nmMinLen) nmMinLen = runLen;
				if (runLen > nmMaxLen) nmMaxLen = runLen;
			} else {
				// A repeat match carries only a length. Its offset is the previous new match's.
				runLen = r.ReadGamma();
				rmCount++; rmBytes += runLen;
				if (runLen < rmMinLen) rmMinLen = runLen;
				if (runLen > rmMaxLen) rmMaxLen = runLen;
			}

			outputPos += runLen;
			maxSurplus = Math.Max(maxSurplus, outputPos - r.BytePosition);
		}

		return new StreamStats {
			DecompressedSize = outputPos,
			CompressedSize = compressed.Length,
			LiteralRuns = litRuns,
			LiteralBytes = litBytes,
			NewMatchCount = nmCount,
			NewMatchBytes = nmBytes,
			NewMatchMinOff = nmCount > 0 ? nmMinOff : 0,
			NewMatchOffsetSum = nmOffsets,
			NewMatchMaxOff = nmCount > 0 ? nmMaxOff : 0,
			NewMatchMinLen = nmCount > 0 ? nmMinLen : 0,
			NewMatchMaxLen = nmCount > 0 ? nmMaxLen : 0,
			RepMatchCount = rmCount,
			RepMatchBytes = rmBytes,
			RepMatchMinLen = rmCount > 0 ? rmMinLen : 0,
			RepMatchMaxLen = rmCount > 0 ? rmMaxLen : 0,
			MaxSurplus = maxSurplus,
		};
	}
}

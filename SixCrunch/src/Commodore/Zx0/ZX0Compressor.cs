using SixCrunch.Commodore.Zx0.Models;

namespace SixCrunch.Commodore.Zx0;

/// <summary>
/// ZX0 packer (format by Einar Saukas). An optimal parse keeps, at every position, a few cheapest
/// <see cref="Arrival"/> states, each with its own last offset (the slots); the chosen path is then
/// written as the ZX0 bitstream that <see cref="BitReader"/> reads: literal runs, repeat matches and
/// new-offset matches with interlaced Elias gamma codes, closed by an offset high part of 256.
/// With <c>classic</c> the offset high part uses plain (V1) gamma bits, otherwise inverted (V2) ones.
/// </summary>
internal static class ZX0Compressor {
	/// <summary>Offset high part 255 is the largest below the end marker: (254 &lt;&lt; 7 | 127) + 1.</summary>
	private const int MaxOffset = 32640;

	/// <summary>Lengths tried one by one; a longer match adds only its full length.</summary>
	private const int ShortLengths = 64;

	/// <summary>A match this long is taken as it is, and the positions it covers are not parsed.</summary>
	private const int SufficientLength = 512;

	private static readonly int[] SlotsByEffort = { 4, 8, 12, 16, 24, 32, 40, 56, 72 };

	public static byte[] Compress(byte[] data, int effort = 9, bool classic = false) {
		if (data.Length == 0) return Array.Empty<byte>();
		int slots = SlotsByEffort[Math.Clamp(effort, 1, 9) - 1];
		return Encode(data, Parse(data, slots), inverted: !classic);
	}

	/// <summary>Number of bits of the interlaced Elias gamma code of <paramref name="value"/> (≥ 1).</summary>
	private static int GammaBits(int value) => 2 * (31 - System.Numerics.BitOperations.LeadingZeroCount((uint)value)) + 1;

	private static List<Command> Parse(byte[] data, int slots) {
		int n = data.Length;
		var arrivals = new Arrival[]?[n + 1];
		var counts = new int[n + 1];
		var finder = new MatchFinder(data, slots * 4);
		var matches = new List<Match>();

		// The decoder starts with offset 1, so a repeat match right after the first literals may use it.
		Insert(arrivals, counts, 0, slots, new Arrival { Cost = 0, LastOffset = 1, From = -1, FromSlot = -1 });

		for (int i = 0; i < n; i++) {
			finder.Find(i, matches);
			int count = counts[i];
			if (count == 0) continue;
			var here = arrivals[i]!;
			int longest = 0;

			for (int s = 0; s < count; s++) {
				Arrival a = here[s];
				// A literal run opens with a flag bit (none for the first command) and gamma(1); each
				// further literal adds 8 bits and whatever its count adds to the gamma.
				int lits = a.NumLiterals + 1;
				int cost = a.Cost + 8 + (a.NumLiterals == 0 ? (i == 0 ? 1 : 2) : GammaBits(lits) - GammaBits(a.NumLiterals));
				Insert(arrivals, counts, i + 1, slots, new Arrival {
					Cost = cost, LastOffset = a.LastOffset, NumLiterals = lits, From = i, FromSlot = s,
					Via = new Command(CommandKind.Literal, 1, 0, 0),
				});

				// A repeat match may only follow literals: flag 0 and gamma(length).
				if (a.NumLiterals == 0 || a.LastOffset > i) continue;
				int repLen = MatchLength(data, i, i - a.LastOffset);
				longest = Math.Max(longest, repLen);
				for (int len = 1; len <= repLen; len = NextLength(len, 0, repLen)) {
					Insert(arrivals, counts, i + len, slots, new Arrival {
						Cost = a.Cost + 1 + GammaBits(len), LastOffset = a.LastOffset, From = i, FromSlot = s,
						Via = new Command(CommandKind.RepeatMatch, 0, a.LastOffset, len),
					});
				}
			}

			// A new-offset match leaves the same state whatever came before it, so only the cheapest
			// arrival leads into it: flag 1, gamma(high part + 1), a byte with 7 offset bits and the
			// first bit of gamma(length - 1).
			Arrival best = here[0];
			int covered = 1;
			foreach (var m in matches) {
				int offsetCost = best.Cost + 1 + GammaBits(((m.Offset - 1) >> 7) + 1) + 7;
				for (int len = Math.Max(2, covered + 1); len <= m.Length; len = NextLength(len, covered, m.Length)) {
					Insert(arrivals, counts, i + len, slots, new Arrival {
						Cost = offsetCost + GammaBits(len - 1), LastOffset = m.Offset, From = i, FromSlot = 0,
						Via = new Command(CommandKind.NewMatch, 0, m.Offset, len),
					});
				}
				covered = m.Length;
				longest = Math.Max(longest, m.Length);
			}

			if (longest >= SufficientLength) {
				// Jump to the end of the long match; its arrival is already in place.
				for (int j = i + 1; j < i + longest; j++) {
					finder.Find(j, null);
					arrivals[j] = null;
					counts[j] = 0;
				}
				i += longest - 1;
			}
		}

		// Walk back from the cheapest arrival at the end, then merge single literals into runs.
		var steps = new List<Command>();
		for (int pos = n, slot = 0; pos > 0;) {
			var a = arrivals[pos]![slot];
			steps.Add(a.Via);
			pos = a.From;
			slot = a.FromSlot;
		}
		steps.Reverse();

		var commands = new List<Command>();
		foreach (var step in steps) {
			if (step.Kind == CommandKind.Literal && commands.Count > 0 && commands[^1].Kind == CommandKind.Literal)
				commands[^1] = commands[^1] with { LiteralCount = commands[^1].LiteralCount + 1 };
			else
				commands.Add(step);
		}
		commands.Add(new Command(CommandKind.Terminator, 0, 0, 0));
		return commands;
	}

	/// <summary>Lengths after <paramref name="floor"/>: each of the first few, then the full one.</summary>
	private static int NextLength(int len, int floor, int max) =>
		len - floor < ShortLengths || len == max ? len + 1 : max;

	/// <summary>
	/// Keeps the cheapest arrivals of a position sorted by cost, at most one per last offset and at
	/// most <paramref name="slots"/> of them.
	/// </summary>
	private static void Insert(Arrival[]?[] arrivals, int[] counts, int pos, int slots, Arrival arrival) {
		var list = arrivals[pos];
		int count = counts[pos];
		if (count == slots && arrival.Cost >= list![count - 1].Cost) return;

		for (int k = 0; k < count; k++) {
			if (list![k].LastOffset != arrival.LastOffset) continue;
			if (list[k].Cost <= arrival.Cost) return;
			Array.Copy(list, k + 1, list, k, count - k - 1);
			count--;
			break;
		}

		if (list == null) {
			list = arrivals[pos] = new Arrival[Math.Min(4, slots)];
		} else if (count == list.Length && count < slots) {
			Array.Resize(ref list, Math.Min(count * 2, slots));
			arrivals[pos] = list;
		}

		int at = count < slots ? count : slots - 1;
		while (at > 0 && list[at - 1].Cost > arrival.Cost) {
			if (at < slots) list[at] = list[at - 1];
			at--;
		}
		list[at] = arrival;
		counts[pos] = Math.Min(count + 1, slots);
	}

	private static int MatchLength(byte[] data, int pos, int from) {
		int len = 0;
		while (pos + len < data.Length && data[from + len] == data[pos + len]) len++;
		return len;
	}

	/// <summary>Hash chains over byte pairs; reports matches of growing length at growing offsets.</summary>
	private sealed class MatchFinder {
		private readonly byte[] _data;
		private readonly int _depth;
		private readonly int[] _head = new int[65536];
		private readonly int[] _prev;

		public MatchFinder(byte[] data, int depth) {
			_data = data;
			_depth = depth;
			_prev = new int[data.Length];
			Array.Fill(_head, -1);
		}

		/// <summary>Lists the matches at <paramref name="pos"/> (when asked) and enters it in its chain.</summary>
		public void Find(int pos, List<Match>? matches) {
			matches?.Clear();
			if (pos + 1 >= _data.Length) return;
			int key = _data[pos] << 8 | _data[pos + 1];
			if (matches != null) {
				int best = 1, max = _data.Length - pos;
				for (int cand = _head[key], depth = _depth; cand >= 0 && depth > 0; cand = _prev[cand], depth--) {
					int offset = pos - cand;
					if (offset > MaxOffset) break;
					if (_data[cand + best] != _data[pos + best]) continue;
					int len = MatchLength(_data, pos, cand);
					if (len <= best) continue;
					matches.Add(new Match(offset, len));
					best = len;
					if (best == max) break;
				}
			}
			_prev[pos] = _head[key];
			_head[key] = pos;
		}
	}

	private static byte[] Encode(byte[] data, List<Command> commands, bool inverted) {
		var w = new BitWriter();
		int pos = 0;
		bool first = true;
		foreach (var c in commands) {
			switch (c.Kind) {
				case CommandKind.Literal:
					if (!first) w.WriteBit(0);
					w.WriteGamma(c.LiteralCount, false);
					for (int k = 0; k < c.LiteralCount; k++) w.WriteByte(data[pos++]);
					break;
				case CommandKind.RepeatMatch:
					w.WriteBit(0);
					w.WriteGamma(c.Length, false);
					pos += c.Length;
					break;
				case CommandKind.NewMatch: {
					w.WriteBit(1);
					w.WriteGamma(((c.Offset - 1) >> 7) + 1, inverted);
					// Bit 0 of the offset byte is the first bit of gamma(length - 1): 1 ends it at once.
					int value = c.Length - 1;
					w.WriteByte((byte)((127 - ((c.Offset - 1) & 127)) << 1 | (value == 1 ? 1 : 0)));
					if (value > 1) w.WriteGamma(value, false, skipFirst: true);
					pos += c.Length;
					break;
				}
				case CommandKind.Terminator:
					w.WriteBit(1);
					w.WriteGamma(256, inverted);
					break;
			}
			first = false;
		}
		return w.ToArray();
	}

	/// <summary>Bits go MSB first into a byte reserved in the output when the previous one is full.</summary>
	private sealed class BitWriter {
		private readonly List<byte> _out = new();
		private int _bitIndex;
		private int _mask;

		public void WriteByte(byte b) => _out.Add(b);

		public void WriteBit(int bit) {
			if (_mask == 0) {
				_bitIndex = _out.Count;
				_out.Add(0);
				_mask = 0x80;
			}
			if (bit != 0) _out[_bitIndex] |= (byte)_mask;
			_mask >>= 1;
		}

		/// <summary>Interlaced gamma: a 0 then a data bit for each bit below the top one, then a 1.</summary>
		public void WriteGamma(int value, bool invert, bool skipFirst = false) {
			int top = 31 - System.Numerics.BitOperations.LeadingZeroCount((uint)value);
			for (int b = top - 1; b >= 0; b--) {
				if (!skipFirst) WriteBit(0);
				skipFirst = false;
				WriteBit(((value >> b) & 1) ^ (invert ? 1 : 0));
			}
			if (!skipFirst) WriteBit(1);
		}

		public byte[] ToArray() => _out.ToArray();
	}
}

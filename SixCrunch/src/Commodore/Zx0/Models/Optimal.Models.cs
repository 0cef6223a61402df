namespace SixCrunch.Commodore.Zx0.Models;

/// <summary>
/// Identifies the type of compression operation.
/// </summary>
internal enum CommandKind {
	/// <summary>Emit literal bytes.</summary>
	Literal,

	/// <summary>Match with new offset (offset + length).</summary>
	NewMatch,

	/// <summary>Repeat last match (length only).</summary>
	RepeatMatch,

	/// <summary>Stream terminator.</summary>
	Terminator,
}

/// <summary>
/// Represents a match: reference back to earlier data in the window.
/// </summary>
internal readonly record struct Match(int Offset, int Length) {
	/// <summary>
	/// A zero-length match counts as absent, so None is the only invalid value that callers should
	/// rely on.
	/// </summary>
	public static readonly Match None = new(0, 0);
	public bool IsValid => Length > 0;
}

/// <summary>
/// Represents a compression command.
/// </summary>
internal readonly record struct Command(CommandKind Kind, int LiteralCount, int Offset, int Length);

/// <summary>
/// Represents an arrival state in the optimal parsing DP slot.
/// </summary>
internal record struct Arrival : IEquatable<Arrival> {
	/// <summary>Bit cost to reach this point in optimal parsing.</summary>
	public int Cost;

	/// <summary>Last offset used (for RLE/rep-matches), or -1 entering window.</summary>
	public int LastOffset;

	/// <summary>Length of pending literal run.</summary>
	public int NumLiterals;

	/// <summary>Predecessor position (index), or -1 if unreachable (starting point).</summary>
	public int From;

	/// <summary>
	/// Index of the source slot at the predecessor position, or -1 if unknown.
	/// </summary>
	public int FromSlot;

	/// <summary>The command taken to reach this state.</summary>
	public Command Via;

	/// <summary>Sentinel value for unreachable arrivals (cost = int.MaxValue).</summary>
	public static readonly Arrival Unreachable = new() {
		Cost = int.MaxValue,
		LastOffset = -1,
		NumLiterals = 0,
		From = -1,
		FromSlot = -1,
	};

	/// <summary>True if this arrival is a valid, reachable state.</summary>
	public readonly bool IsReachable => this.Cost != int.MaxValue;
}

/*
 * Defines a singly linked interval node: Init builds a new node with no score yet, and Clone
 * copies each field, keeping the same Next rather than copying the rest of the list.
 */
namespace SixCrunch.Commodore.Exomizer;

/// <summary>Interval node used for length and offset encoding representation.</summary>
sealed class IntervalNode
{
    public int Start;
    public int Score;
    public IntervalNode? Next;
    public int Prefix;
    public int Bits;
    public int Depth;
    public int Flags;

    /// <summary>
    /// Score starts at -1 and Bits at 0. Prefix is Flags when Flags is zero or more, otherwise
    /// Depth + 1; for example, depth 2 with flags -1 gives prefix 3.
    /// </summary>
    public static IntervalNode Init(int start, int depth, int flags)
    {
        return new IntervalNode
        {
            Start = start,
            Flags = flags,
            Depth = depth,
            Bits = 0,
            Prefix = flags >= 0 ? flags : depth + 1,
            Score = -1,
            Next = null
        };
    }

    public IntervalNode Clone()
    {
        return new IntervalNode
        {
            Start = Start,
            Score = Score,
            Prefix = Prefix,
            Bits = Bits,
            Depth = Depth,
            Flags = Flags,
            Next = Next
        };
    }

}

namespace SixCrunch.Commodore.Exomizer;

/// <summary>
/// Encoding match data: the output, the interval tables and the statistics of the current encoding.
/// </summary>
sealed class EncodeMatchData
{
    public ExomizerOutput? Out;
    public IntervalNode? LenPriv;
    public IntervalNode?[] Offset = new IntervalNode[8];
    public int LitNum;
    public int SeqNum;
    public int RleNum;
    public double LitBits;
    public double SeqBits;
    public double RleBits;

    public void Init()
    {
        // A fresh array replaces the old one, so nodes held through an earlier reference are left
        // untouched.
        Offset = new IntervalNode[8];
        LenPriv = null;
        LitNum = SeqNum = RleNum = 0;
        LitBits = SeqBits = RleBits = 0.0;
    }
}

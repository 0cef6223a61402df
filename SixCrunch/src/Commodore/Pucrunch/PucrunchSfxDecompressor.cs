namespace SixCrunch.Commodore.Pucrunch;

/// <summary>Recognise a self-extracting <c>.prg</c> made by <see cref="PucrunchSfxEncoder"/> and
/// decode its token stream with the parameters read back from the stub's fix records.</summary>
internal static class PucrunchSfxDecompressor
{
    /// <summary>True when <paramref name="data"/> starts with the stub, every byte but the fix
    /// records and the rank table matching.</summary>
    public static bool IsSfx(byte[] data)
    {
        var stub = PucrunchSfxEncoder.Stub;
        if (data is null || data.Length < stub.Length)
        {
            return false;
        }

        for (int i = 0; i < stub.Length; i++)
        {
            if (data[i] != stub[i] && !IsPatched(i))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>The original <c>.prg</c> (load address, then the data).</summary>
    public static byte[] Decompress(byte[] data)
    {
        if (!IsSfx(data))
        {
            throw new InvalidDataException("pucrunch: not a pucrunch self-extracting .prg.");
        }

        int escBits = PucrunchSfxEncoder.Read(data, PuFix.ftEscBits);
        int maxGamma = PucrunchSfxEncoder.Read(data, PuFix.ftMaxGamma);
        int extra = PucrunchSfxEncoder.Read(data, PuFix.ftExtraBits);
        if (escBits > 8 || maxGamma is < 1 or > 7 || extra > 7)
        {
            throw new InvalidDataException("pucrunch: broken self-extractor parameters.");
        }

        int outpos = PucrunchSfxEncoder.Read(data, PuFix.ftOutposLo) | (PucrunchSfxEncoder.Read(data, PuFix.ftOutposHi) << 8);
        return PucrunchDecompressor.DecodeCore(data, PucrunchSfxEncoder.Stub.Length, escBits,
            PucrunchSfxEncoder.Read(data, PuFix.ftEscValue), maxGamma, extra, outpos,
            rank => data[PucrunchSfxEncoder.RanksOffset + rank - 1]);
    }

    private static bool IsPatched(int offset) =>
        offset is >= PucrunchSfxEncoder.RanksOffset and < PucrunchSfxEncoder.RanksOffset + 15 ||
        Array.Exists(PucrunchSfxEncoder.Fixes, f => f.Offset == offset);
}

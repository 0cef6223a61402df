using System;
using System.IO;
using SixCrunch;

namespace SixPack.Core.Compression;

/// <summary>Thin façade over the SixCrunch codecs.
///
/// Every payload codec is registry-addressed (id + option tuples); callers pass the
/// options as (key, value) tuples.</summary>
internal static class SixCrunchCodecs
{
    /// <summary>
    /// Throws when the registry has no codec with this id. The cast assumes every registered codec
    /// is a CodecBase.
    /// </summary>
    private static CodecBase Codec(string id) =>
        (CodecBase)(SixCrunch.CodecRegistry.Default.ById(id)
        ?? throw new InvalidOperationException($"SixCrunch has no codec '{id}'."));

    private static CodecOptions Options((string key, string value)[] options)
    {
        // Options are applied in order, so if a key repeats, the later value is the one that
        // counts.
        var o = CodecOptions.None;
        foreach (var (key, value) in options) o = o.With(key, value);
        return o;
    }

    /// <summary>Compress <paramref name="data"/> with the registry codec <paramref name="id"/>.</summary>
    public static byte[] Pack(string id, byte[] data, params (string key, string value)[] options)
        => data is { Length: > 0 } ? Codec(id).PackBytes(data, Options(options)) : [];

    /// <summary>Decompress a payload produced by <see cref="Pack"/> (or by SixCrunch itself).</summary>
    public static byte[] Unpack(string id, byte[] data, params (string key, string value)[] options)
        => data is { Length: > 0 } ? Codec(id).UnpackBytes(data, Options(options)) : [];

    /// <summary>In-place forward-load overhang the codec reports post-pack, in bytes.</summary>
    public static int MaxSurplus(string id, byte[] compressed, params (string key, string value)[] options)
    {
        // Empty or null input reports 0 without looking up the codec, so a bad id is only detected
        // for non-empty data.
        if (compressed is not { Length: > 0 }) return 0;
        if (Codec(id) is not IInPlaceSurplus surplus)
            throw new NotSupportedException($"SixCrunch codec '{id}' does not report an in-place surplus.");
        return surplus.ComputeMaxSurplus(new MemoryStream(compressed), Options(options));
    }

    /// <summary>Reverse a source buffer, then pack reversed. MUST clone — the caller's buffer
    /// is reused by subsequent iterations.</summary>
    public static byte[] Reversed(byte[] data, Func<byte[], byte[]> pack)
    {
        // Works on a copy so the caller's array is never reversed. The packed output is reversed
        // back so it can be read from its end.
        var b = (byte[])data.Clone();
        Array.Reverse(b);
        var p = pack(b);
        Array.Reverse(p);
        return p;
    }
}

using SixCrunch;
using SixPack.Core.Compression.BB2;

namespace SixPack.Tests;

public class Bb2TsCrunchCodecTests
{
    // kind: 0 empty, 1 one byte, 2 text, 3 runs, 4 random, 5 large mixed
    private static byte[] Make(int kind)
    {
        var rng = new Random(kind);
        switch (kind)
        {
            case 0: return [];
            case 1: return [0x42];
            case 2: return System.Text.Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("the quick brown fox jumps over the lazy dog; ", 40)));
            case 3:
                var runs = new List<byte>();
                for (int i = 0; i < 60; i++) runs.AddRange(Enumerable.Repeat((byte)(i % 3 == 0 ? 0 : i), 1 + rng.Next(300)));
                return runs.ToArray();
            case 4:
                var r = new byte[3000];
                rng.NextBytes(r);
                return r;
            default:
                // 20 KB: 700-byte random blocks (full 255-byte literal runs), zero runs, and repeats
                // 700+ bytes back (long offsets in both formats).
                var big = new byte[20000];
                for (int i = 0; i < big.Length; i++)
                    big[i] = i % 4096 < 700 ? (byte)rng.Next(256) : i % 4096 < 900 ? (byte)0 : big[i - 700 - (i / 4096)];
                return big;
        }
    }

    [Theory]
    [InlineData("bb2", 0)] [InlineData("bb2", 1)] [InlineData("bb2", 2)] [InlineData("bb2", 3)] [InlineData("bb2", 4)] [InlineData("bb2", 5)]
    [InlineData("tscrunch", 0)] [InlineData("tscrunch", 1)] [InlineData("tscrunch", 2)] [InlineData("tscrunch", 3)] [InlineData("tscrunch", 4)] [InlineData("tscrunch", 5)]
    public void Registry_codec_round_trips(string id, int kind)
    {
        var codec = (CodecBase)CodecRegistry.Default.ById(id)!;
        var data = Make(kind);
        var packed = codec.PackBytes(data);
        Assert.Equal(data, codec.UnpackBytes(packed));
        if (kind is 2 or 3 or 5) Assert.True(packed.Length < data.Length / 2, $"{id}: {data.Length} -> {packed.Length}");
    }

    [Fact]
    public void Bb2_stream_cut_short_fails_instead_of_growing_without_end()
    {
        var codec = (CodecBase)CodecRegistry.Default.ById("bb2")!;
        var packed = codec.PackBytes(Make(2));
        Assert.Throws<InvalidDataException>(() => codec.UnpackBytes(packed[..^8]));
    }

    [Fact]
    public void SixPack_bb2_algorithm_round_trips_and_reports_surplus()
    {
        var data = Make(5);
        var packed = Bb2Algorithm.Instance.Compress(data, 9);
        Assert.Equal(data, Bb2Decompressor.Decompress(packed));
        // Random blocks are stored as literals after the repeats shrank: the write index then
        // leads the read index, so an in-place decode needs slack.
        Assert.True(Bb2Decompressor.ComputeMaxSurplus(packed) > 0);
        Assert.Equal(data, Bb2Algorithm.Instance.Decompress(Bb2Compressor.Compress(data, 1)));
    }

    [Fact]
    public void Bb2_effort_option_reaches_the_compressor()
    {
        var codec = (CodecBase)CodecRegistry.Default.ById("bb2")!;
        var data = Make(2);
        // effort 0 gives the match finder no candidates: all literals, larger than the input.
        var none = codec.PackBytes(data, CodecOptions.None.With("effort", "0"));
        Assert.True(none.Length > data.Length);
        Assert.Equal(data, codec.UnpackBytes(none));
    }
}

namespace SixPack.Core.Output;

/// <summary>
/// Level pack archive builder: n PRG inputs → one concatenated archive.
///
/// Format:
///   [0-1]   u16 LE: number of blocks (n)
///   [2..]   Per block: u16 LE load address, u16 LE compressed size (4 bytes × n)
///   [2+4n]  Concatenated compressed data blobs
///
/// The index sits at offset 2 (right after the header) so a host loader can
/// read it with a single 2 + 4n byte read, then walk the
/// data section using cumulative offsets.
/// </summary>
public static class LevelBuilder
{
    public readonly record struct Entry(ushort LoadAddress, byte[] Compressed);

    public static (byte[] Archive, Entry[] Entries) Build(
        IReadOnlyList<PrgFile> inputs,
        BuildOptions options)
    {
        var verbose = options.Verbose;
        // ToArray compresses every input before the index is sized, and the verbose lines come out
        // in input order.
        var entries = inputs.Select((p, i) =>
        {
            if (verbose is not null)
            {
                var last = (ushort)(p.LoadAddress + p.Payload.Length - 1);
                verbose.WriteLine($"  [{i}] ${p.LoadAddress:X4}–${last:X4}   {p.Payload.Length} bytes");
            }
            return new Entry(p.LoadAddress,
                options.Algorithm.Compress(p.Payload, options.Effort, options.Classic, verbose));
        }).ToArray();

        var n = entries.Length;
        // Three blocks give a 14-byte index, so data starts at offset 14.
        var indexSize = 2 + n * 4;
        var dataSize = entries.Sum(e => e.Compressed.Length);
        var total = indexSize + dataSize;

        var archive = new byte[total];

        // Header: u16 LE count
        archive[0] = (byte)(n & 0xFF);
        // Only 16 bits are stored for the count and for each compressed length; larger values lose
        // their high bits.
        archive[1] = (byte)(n >> 8);

        // Per-block index entries
        var offset = 2;
        foreach (var e in entries)
        {
            archive[offset] = (byte)(e.LoadAddress & 0xFF);
            archive[offset + 1] = (byte)(e.LoadAddress >> 8);
            archive[offset + 2] = (byte)(e.Compressed.Length & 0xFF);
            archive[offset + 3] = (byte)(e.Compressed.Length >> 8);
            offset += 4;
        }

        // Data blobs, in order
        var cursor = indexSize;
        // Blobs follow the index order, so block k starts at indexSize plus the sizes of blocks 0
        // to k-1.
        foreach (var e in entries)
        {
            e.Compressed.CopyTo(archive, cursor);
            cursor += e.Compressed.Length;
        }

        if (verbose is not null)
            verbose.WriteLine($"  archive    {n} entries  ·  index {indexSize} bytes  ·  data {dataSize} bytes  ·  total {total} bytes");

        return (archive, entries);
    }
}

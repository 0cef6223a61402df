namespace SixPack.Core.Output;

/// <summary>
/// Represents a Commodore PRG file: 2-byte load address followed by payload.
/// </summary>
public sealed class PrgFile
{
    public ushort LoadAddress { get; }
    public byte[] Payload { get; }

    public PrgFile(ushort loadAddress, byte[] payload)
    {
        LoadAddress = loadAddress;
        // The array is kept as given, so later changes by the caller show in Payload and ToBytes.
        Payload = payload;
    }

    /// <summary>
    /// Loads a PRG from disk.
    /// </summary>
    public static PrgFile Load(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // A 2-byte file is accepted and yields an empty payload.
        if (bytes.Length < 2)
            throw new InvalidDataException($"PRG file too short: {path}");
        // The load address is little-endian, the same order ToBytes writes.
        var loadAddr = (ushort)(bytes[0] | (bytes[1] << 8));
        return new PrgFile(loadAddr, bytes[2..]);
    }

    /// <summary>
    /// Serializes to bytes: 2-byte LE addr + payload.
    /// </summary>
    public byte[] ToBytes()
    {
        var data = new byte[2 + Payload.Length];
        data[0] = (byte)(LoadAddress & 0xFF);
        data[1] = (byte)(LoadAddress >> 8);
        Payload.CopyTo(data, 2);
        return data;
    }

    /// <summary>
    /// Writes to disk.
    /// </summary>
    public void Save(string path) => File.WriteAllBytes(path, ToBytes());
}

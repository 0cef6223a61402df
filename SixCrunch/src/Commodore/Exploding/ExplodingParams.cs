using System;

namespace SixCrunch.Commodore.Exploding;

/// <summary>
/// Parameters of a self-extractor's depacker, with the memory image it runs in.
/// </summary>
internal sealed class ExplodingParams
{
    public int DepackerBase;      // where the depacker lay in the file it came from
    public int Core;              // its first instruction
    public int StreamTop;         // the packed stream's last byte's address; the source descends
    public byte BitBuffer;        // the depacker's initial bit buffer
    public int OutputTop;         // the output pointer, descends
    public int Remaining;         // bytes still to read from the packed stream
    public int RelocSource;       // where the depacked plaintext starts
    public int RelocDest;         // where the relocation loop moves it to
    public int RunAddress;
    public ExplodingSeedSource SeedSource;
    public byte[] Image = Array.Empty<byte>();     // the 64K memory image
    public byte[] Table = Array.Empty<byte>();     // the offset width table
}

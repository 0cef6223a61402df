namespace SixPack.Core.Output;

/// <summary>
/// Standard 12-byte BASIC stub: 6 SYS 2061 running the decompressor.
/// </summary>
public static class BasicStub
{
    /// <summary>
    /// The link $080B is the end-of-program pair at offset 10. Changing any byte means updating the
    /// link, the SYS digits and the constants together.
    /// </summary>
    public static ReadOnlySpan<byte> Bytes => new byte[] {
        0x0B, 0x08,  // link: $080B
        0x06, 0x00,  // line number
        0x9E,        // SYS token
        0x32, 0x30, 0x36, 0x31,  // "2061"
        0x00,        // end of line
        0x00, 0x00,  // end of program
    };

    public const ushort LoadAddress = 0x0801;
    public const ushort DecompStart = 2061;   // load address (0x0801) + 12 = first asm byte
    public const int StubLength = 12;
}

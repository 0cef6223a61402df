using SixPack.Asm;

namespace SixPack.Core.Output;

/// <summary>
/// SFX effect — built directly from 6502 machine code bytes.
///
/// Routine layout (built by <see cref="BuildRoutine"/>):
///   [init, if any: lda #$37 / sta $01, init body, lda #$30 / sta $01, jmp $0100]
///   [per-byte: (pha) lda #$37 / sta $01 (pla), body, lda #$30 / sta $01, rts]
///
/// Bodies must be straight-line 6502; they run once (init) or per output
/// byte (per-byte).
/// </summary>
public sealed class SfxEffect
{
    private byte[]? _perByteBody;
    private byte[]? _initBody;
    private bool _preserveA;

    /// <summary>
    /// Non-data presets do not read A, so no pha/pla is needed around the banking code.
    /// </summary>
    public static SfxEffect BorderCycle    => Preset(SfxEffectKind.BorderCycle,
        new byte[] { 0xEE, 0x20, 0xD0 },                          // inc $D020
        preserveA: false);

    public static SfxEffect BackgroundCycle => Preset(SfxEffectKind.BackgroundCycle,
        new byte[] { 0xEE, 0x21, 0xD0 },                          // inc $D021
        preserveA: false);

    /// <summary>
    /// These store the byte in A, so A is saved across the lda #$37 that switches banking.
    /// </summary>
    public static SfxEffect BorderFromData => Preset(SfxEffectKind.BorderFromData,
        new byte[] { 0x8D, 0x20, 0xD0 },                          // sta $D020
        preserveA: true);

    public static SfxEffect D418FromData   => Preset(SfxEffectKind.D418FromData,
        new byte[] { 0x8D, 0x18, 0xD4 },                          // sta $D418
        preserveA: true);

    /// <summary>
    /// Custom effect from raw 6502 bytes.
    /// Empty body = no-op phase.
    /// </summary>
    public static SfxEffect Custom(byte[] perByte, byte[]? init = null, bool preserveA = false) =>
        new(SfxEffectKind.Custom) { _perByteBody = perByte, _initBody = init, _preserveA = preserveA };

    /// <summary>
    /// Attach or extend a program-level setup routine. If this effect already has
    /// an init body, <paramref name="init"/>'s bytes are appended to it.
    /// Returns this effect, or a new custom effect when this one is
    /// <see cref="None"/>.
    /// </summary>
    public SfxEffect WithInit(SfxInit init)
    {
        var bytes = init.ToBytes();
        if (bytes.Length == 0) return this;

        // None is shared and static, so it is never changed; a new custom effect gets the init
        // instead.
        var current = (this.Kind == SfxEffectKind.None)
            ? new SfxEffect(SfxEffectKind.Custom)
            : this;

        // A new array is built instead of appending in place, so existing arrays are not changed.
        current._initBody = current._initBody is { Length: > 0 } existing
            ? [.. existing, .. bytes]
            : bytes;
        return current;
    }

    /// <summary>Builds the full effect routine.</summary>
    public (int initSize, byte[] bytes) BuildRoutine()
    {
        var hasInit    = _initBody is { Length: > 0 };
        var hasPerByte = _perByteBody is { Length: > 0 };

        // Kind None always gives an empty routine, even when bodies are set.
        if (Kind == SfxEffectKind.None || (!hasPerByte && !hasInit))
            return (0, Array.Empty<byte>());

        var bytes     = new List<byte>(64);
        var jmpOffset = 0;

        // Init sets $01 to $37 for I/O, runs, sets $01 to $30, then jumps to the decompressor at
        // $0100 instead of returning.
        if (hasInit)
        {
            bytes.AddRange([ 0xA9, 0x37, 0x85, 0x01 ]);            // lda #$37, sta $01
            bytes.AddRange(_initBody!);
            bytes.AddRange([ 0xA9, 0x30, 0x85, 0x01 ]);            // lda #$30, sta $01
            bytes.AddRange([ 0x4C, 0x00, 0x01 ]);                  // jmp $0100
            // The per-byte part starts right after the init, so this count is both the init size
            // and the per-byte entry offset from $0200.
            jmpOffset = bytes.Count;
        }

        // With no per-byte body a stub that only switches banking and returns is still emitted, so
        // the patched jsr has a target.
        if (!hasPerByte)
        {
            bytes.AddRange([ 0xA9, 0x37, 0x85, 0x01 ]);
            bytes.AddRange([ 0xA9, 0x30, 0x85, 0x01 ]);
            bytes.Add(0x60);
        }
        else if (_preserveA)
        {
            bytes.Add(0x48);                                       // pha
            bytes.AddRange([ 0xA9, 0x37, 0x85, 0x01 ]);
            bytes.Add(0x68);                                       // pla
            bytes.AddRange(_perByteBody!);
            // Each call ends with $01 back at $30, the value the init leaves for decompression.
            bytes.AddRange([ 0xA9, 0x30, 0x85, 0x01 ]);
            bytes.Add(0x60);
        }
        else
        {
            bytes.AddRange([ 0xA9, 0x37, 0x85, 0x01 ]);
            bytes.AddRange(_perByteBody!);
            bytes.AddRange([ 0xA9, 0x30, 0x85, 0x01 ]);
            bytes.Add(0x60);
        }
        return (jmpOffset, bytes.ToArray());
    }

    public static readonly SfxEffect None = new(SfxEffectKind.None);

    public SfxEffectKind Kind { get; }
    private SfxEffect(SfxEffectKind kind) => Kind = kind;

    private static SfxEffect Preset(SfxEffectKind kind, byte[] perByteBody, bool preserveA = false) =>
        new(kind) { _perByteBody = perByteBody, _preserveA = preserveA };
}

/// <summary>
/// Program-level setup routine, run once before the decompressor at $0100 is
/// entered. Chain by calling methods in order; methods that set the same
/// VIC/screen state overwrite earlier writes (last wins).
/// </summary>
public sealed class SfxInit
{
    private readonly List<byte> _body = new();

    public SfxInit SetBorderColor(byte color)
    {
        _body.AddRange([ 0xA9, color, 0x8D, 0x20, 0xD0 ]);
        return this;
    }

    public SfxInit SetBackgroundColor(byte color)
    {
        _body.AddRange([ 0xA9, color, 0x8D, 0x21, 0xD0 ]);
        return this;
    }

    /// <summary>Fill $0400–$07FF with <paramref name="ch"/> (a screen-code byte).</summary>
    public SfxInit FillScreen(byte ch)
    {
        // X counts 0..255 with four sta abs,X per pass, covering $0400-$07FF; bne ($D0 $F1) loops
        // until X wraps to zero.
        _body.AddRange([ 0xA9, ch,
                         0xA2, 0x00,
                         0x9D, 0x00, 0x04,
                         0x9D, 0x00, 0x05,
                         0x9D, 0x00, 0x06,
                         0x9D, 0x00, 0x07,
                         0xE8, 0xD0, 0xF1 ]);
        return this;
    }

    /// <summary>Fill color RAM $D800–$DBFF with the same color nibble.</summary>
    public SfxInit FillColorRam(byte color)
    {
        // Same loop as FillScreen, over the four pages $D800-$DBFF.
        _body.AddRange([ 0xA9, color,
                         0xA2, 0x00,
                         0x9D, 0x00, 0xD8,
                         0x9D, 0x00, 0xD9,
                         0x9D, 0x00, 0xDA,
                         0x9D, 0x00, 0xDB,
                         0xE8, 0xD0, 0xF1 ]);
        return this;
    }

    /// <summary>Emit a <c>jsr addr</c>.</summary>
    public SfxInit Jsr(ushort addr)
    {
        _body.AddRange([ 0x20, (byte)(addr & 0xFF), (byte)(addr >> 8) ]);
        return this;
    }

    /// <summary>Escape hatch — emit raw 6502 bytes verbatim.</summary>
    public SfxInit Custom(byte[] rawBody)
    {
        _body.AddRange(rawBody);
        return this;
    }

    internal byte[] ToBytes() => _body.ToArray();

    /// <summary>Returns the rendered 6502 bytes for this init sequence.</summary>
    public byte[] GetBytes() => _body.ToArray();
}

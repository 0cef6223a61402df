using SixCrunch;
using SixPack.Asm;
using SixPack.Core.Emulator;

namespace SixPack.Tests;

public class CoreTests
{
    private const ushort Packed = 0x9000, Output = 0x1234, Sys = 0xC000, Effect = 0xC100, Calls = 0xC200;

    private static DecompressorCore Core(string id) => id == "lzsa2" ? Lzsa2Cores.Forward : Bb2Cores.Forward;

    /// <summary>
    /// Packs data with the registry codec, runs the core at $0100 as the SFX frame does (with the
    /// hook optionally turned into jsr to a routine that counts its calls and spoils A and N/Z)
    /// until PC reaches the sys address, and checks RAM and the exit bank.
    /// </summary>
    private static C64Emulator Run(string id, byte[] data, int effort = 9, bool countEffect = false)
    {
        var packed = ((CodecBase)CodecRegistry.Default.ById(id)!).PackBytes(data, CodecOptions.None.With("effort", effort.ToString()));
        var code = (byte[])Core(id).Code.Clone();
        code[107] = Sys & 0xFF;
        code[108] = Sys >> 8;
        var emu = new C64Emulator();
        if (countEffect)
        {
            code[123] = 0x20;
            code[124] = Effect & 0xFF;
            code[125] = Effect >> 8;
            // inc Calls / bne + / inc Calls+1 / + lda #0 / rts
            emu.LoadRam(Effect, [0xEE, Calls & 0xFF, Calls >> 8, 0xD0, 0x03, 0xEE, (Calls + 1) & 0xFF, Calls >> 8, 0xA9, 0x00, 0x60]);
        }
        emu.LoadRam(0x0100, code);
        emu.LoadRam(Packed, packed);
        emu.Ram[0xF8] = Packed & 0xFF;
        emu.Ram[0xF9] = Packed >> 8;
        emu.Ram[0xFA] = Output & 0xFF;
        emu.Ram[0xFB] = Output >> 8;
        emu.Ram[0x01] = 0x30;
        Assert.True(emu.Run(0x0100, Sys));
        Assert.Equal(data, emu.Ram.AsSpan(Output, data.Length).ToArray());
        Assert.Equal(0x37, emu.Ram[0x01]);
        return emu;
    }

    [Theory]
    [InlineData("lzsa2"), InlineData("bb2")]
    public void Core_decodes_what_the_codec_packs(string id)
    {
        // A 700-byte literal run, 3000 zeros (long matches across pages), text with near repeats,
        // a noise block again from 2 KB back, a patterned stretch, the first block again from
        // 10 KB back (found at effort 40), and a 2-byte match about 100 back.
        byte[] Noise(int n, uint k) => Enumerable.Range(0, n).Select(i => (byte)((uint)(i + k) * 2654435761u >> 13)).ToArray();
        var a = Noise(700, 0);
        var b = Noise(600, 5000);
        var text = System.Text.Encoding.ASCII.GetBytes(string.Concat(Enumerable.Range(0, 60).Select(i => $"line {i % 23}: fox {i * 7 % 11} and dog. ")));
        var data = a.Concat(new byte[3000]).Concat(b).Concat(text).Concat(b)
            .Concat(Enumerable.Range(0, 4000).Select(i => (byte)(i % 7 == 0 ? i >> 3 : i % 5))).Concat(a)
            .Concat(b[..10]).Concat(b[300..302]).Concat(new byte[] { 0x55 }).Concat(b[40..60]).ToArray();
        Run(id, data, effort: 40);
    }

    [Theory]
    [InlineData("lzsa2"), InlineData("bb2")]
    public void Effect_hook_runs_once_per_literal_byte(string id)
    {
        // 256 distinct bytes and one zero can only be literals; the 999 zeros after them a match.
        var data = Enumerable.Range(0, 256).Select(i => (byte)i).Concat(new byte[1000]).ToArray();
        var emu = Run(id, data, countEffect: true);
        Assert.Equal(257, emu.Ram[Calls] | emu.Ram[Calls + 1] << 8);
    }

    [Theory]
    [InlineData("lzsa2", new byte[] { 0xA0, 0x00, 0x84, 0xFC })]
    [InlineData("bb2", new byte[] { 0xA2, 0x00, 0xA9, 0x80 })]
    public void Core_fits_the_forward_frame(string id, byte[] signature)
    {
        var code = Core(id).Code;
        Assert.Equal(210, Core(id).Size);
        Assert.Equal(signature, code[..4]);
        Assert.Equal(new byte[] { 0xA9, 0x37, 0x85, 0x01, 0x58, 0x4C }, code[101..107]);
        Assert.Equal(new byte[] { 0xEA, 0xEA, 0xEA }, code[123..126]);
    }

    [Fact]
    public void Emulator_runs_the_opcodes_its_cycle_table_counts()
    {
        // sta zp,x; stx/sty abs; ora/and/eor zp; ora/and/adc abs; cmp zp; jmp (abs); rti to $C300.
        var emu = new C64Emulator();
        emu.LoadRam(0xC100, [0xA2, 0x02, 0xA9, 0xF0, 0x95, 0x10, 0x8E, 0x00, 0xC0, 0xA0, 0x03, 0x8C, 0x01, 0xC0,
            0xA9, 0x0F, 0x05, 0x12, 0x25, 0x12, 0x45, 0x12, 0x0D, 0x00, 0xC0, 0x2D, 0x01, 0xC0, 0x18, 0x6D, 0x01, 0xC0,
            0xC5, 0x12, 0x8D, 0x02, 0xC0, 0x6C, 0x10, 0xC0]);
        emu.LoadRam(0xC010, [0x00, 0xC2]);
        emu.LoadRam(0xC200, [0xA9, 0xC3, 0x48, 0xA9, 0x00, 0x48, 0x48, 0x40]);
        Assert.True(emu.Run(0xC100, 0xC300));
        Assert.Equal(new byte[] { 0x02, 0x03, 0x05 }, emu.Ram[0xC000..0xC003]);
        Assert.Equal(0xF0, emu.Ram[0x12]);
    }
}

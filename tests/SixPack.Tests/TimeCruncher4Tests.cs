using SixCrunch.Commodore.TimeCruncher;
using SixPack.Core.Emulator;

namespace SixPack.Tests;

/// <summary>Time Cruncher v4.0 output run through its own 6502 stub in C64Emulator.</summary>
public class TimeCruncher4Tests
{
    // 0: a SYS line and text; the SYS line does not recur, so the stream ends in literals.
    // 2500: random bytes, which gain too little for the stream to sit at $07E8, so it is moved
    // to $0500.
    [Theory]
    [InlineData(0)]
    [InlineData(2500)]
    public void The_packed_program_rebuilds_the_input_when_run_and_stops_at_0801(int random)
    {
        var prg = System.Text.Encoding.Latin1.GetBytes("\u0001\u0008\u000B\u0008\u000A\u0000\u009E2061\u0000\u0000\u0000" +
            string.Concat(Enumerable.Range(0, 120).Select(i => $"line {i % 17} the quick brown fox {i * i % 31}\n")));
        if (random > 0) { prg = new byte[random]; new Random(1).NextBytes(prg); prg[0] = 1; prg[1] = 8; }
        var packed = TimeCruncher4Compressor.Compress(prg);
        Assert.Equal(random > 0 ? 0x05 : 0x07, packed[0x09A3 - 0x07FF]);   // the stream's page

        var emu = new C64Emulator();
        emu.LoadRam(0x0801, packed.AsSpan(2));
        Assert.True(emu.Run(0x080D, 0x0801));
        Assert.Equal(prg[2..], emu.Ram[0x0801..(0x07FF + prg.Length)]);
        Assert.Equal(0x0801, emu.Ram[0xFC] | emu.Ram[0xFD] << 8);   // nothing written below the program
        Assert.Equal(0x07FF + prg.Length, emu.Ram[0x2D] | emu.Ram[0x2E] << 8);
    }
}

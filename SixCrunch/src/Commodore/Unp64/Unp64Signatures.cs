namespace SixCrunch.Commodore.Unp64
{
    /// <summary>
    /// The fingerprint table <see cref="Unp64Identifier"/> matches: per decruncher, byte checks at
    /// absolute C64 addresses (Length bytes read little-endian, compared under Mask). Each entry
    /// is taken from the fixed code of the decrunch stub this project's own encoders write, at
    /// addresses that do not move with the packed data, and named as
    /// <see cref="Unp64Identifier.ResolveAlias"/> expects for that family. The ECA
    /// Compactor / Linker stub is recognised by <see cref="Unp64Predicates"/> instead.
    /// </summary>
    internal static class Unp64Signatures
    {
        internal static readonly (string Name, (int Address, int Length, uint Value, uint Mask)[] Checks)[] All =
        {
            // SledgeHammerEncoder: SEI/LDA #0/STA $D020, STA $01/LDY #5, LDX $08EA,Y/STX $2D,Y,
            // JMP $0400/LDA ($2F),Y, JMP $0443/LDA ($31),Y, LDA #$37/STA $01
            ("SledgeHammer v1.0", new[]
            {
                (0x0810, 4, 0x8D00A978u, 0xFFFFFFFFu), (0x0816, 4, 0x05A00185u, 0xFFFFFFFFu),
                (0x081A, 4, 0x9608EABEu, 0xFFFFFFFFu), (0x082D, 4, 0xB104004Cu, 0xFFFFFFFFu),
                (0x0889, 4, 0xB104434Cu, 0xFFFFFFFFu), (0x08C6, 4, 0x018537A9u, 0xFFFFFFFFu),
            }),
            // ExplodingEncoder: LDA #0/STA $D020, LDY #0/LDA $0847,Y/STA $0410,Y, SEI/JMP $0410,
            // LDX #4/LDA $0438,X, and the decode-loop tail LDA $F6/BEQ +3
            ("Exploding Cruncher v2.x", new[]
            {
                (0x080D, 4, 0x208D00A9u, 0xFFFFFFFFu), (0x0822, 4, 0x47B900A0u, 0xFFFFFFFFu),
                (0x0826, 4, 0x04109908u, 0xFFFFFFFFu), (0x0833, 4, 0x04104C78u, 0xFFFFFFFFu),
                (0x0847, 4, 0x38BD04A2u, 0xFFFFFFFFu), (0x093A, 4, 0x03F0F6A5u, 0xFFFFFFFFu),
            }),
            // TimeCruncher3Compressor: SEI/NOPs, LDA #$34/STA $01, LDA $083C,Y/STA $00F8,Y,
            // LDA $08FD,Y/STA $0333,Y, JMP $0100, LDX #3/JSR $0334
            ("Time Cruncher v3.3", new[]
            {
                (0x0812, 4, 0xEAEAEA78u, 0xFFFFFFFFu), (0x0818, 4, 0x018534A9u, 0xFFFFFFFFu),
                (0x081F, 4, 0x99083CB9u, 0xFFFFFFFFu), (0x0829, 4, 0x9908FDB9u, 0xFFFFFFFFu),
                (0x083A, 3, 0x01004Cu, 0xFFFFFFu), (0x0857, 4, 0x342003A2u, 0xFFFFFFFFu),
            }),
            // TimeCruncher4Compressor: SEI/INC $D030, INC $01/LDX #0, LDA $0833,X/STA $00FA,X,
            // LDA $0925,X/STA $0334,X, JMP $03AD, CLI/DEC $D030
            ("Time Cruncher v4.0", new[]
            {
                (0x080D, 4, 0xD030EE78u, 0xFFFFFFFFu), (0x0811, 4, 0x00A201E6u, 0xFFFFFFFFu),
                (0x0815, 4, 0x9D0833BDu, 0xFFFFFFFFu), (0x081F, 4, 0x9D0925BDu, 0xFFFFFFFFu),
                (0x0830, 3, 0x03AD4Cu, 0xFFFFFFu), (0x0961, 4, 0xD030CE58u, 0xFFFFFFFFu),
            }),
            // TimeCruncherCompressor (file at $0748): the body-copy LDA $0837,X/STA $00F8,X, the
            // copy source $092C, the length-table pointer $01EA and the table 3, 7, 15
            ("Time Cruncher v5.0", new[]
            {
                (0x0816, 4, 0x9D0837BDu, 0xFFFFFFFFu), (0x081A, 2, 0x00F8u, 0xFFFFu),
                (0x0840, 2, 0x092Cu, 0xFFFFu), (0x08DA, 2, 0x01EAu, 0xFFFFu),
                (0x0929, 3, 0x0F0703u, 0xFFFFFFu),
            }),
            // EcaOldCompressor: SEI/LDA #$34/STA $01, LDY #0/DEC $AF, DEC $082D/LDA ($AE),Y,
            // LDX #$FF/TXS/LDA $0855,Y/STA $0100,Y, JMP $0100
            ("ECA / old?", new[]
            {
                (0x081A, 4, 0x8534A978u, 0xFFFFFFFFu), (0x0822, 4, 0xAFC600A0u, 0xFFFFFFFFu),
                (0x0826, 4, 0xB1082DCEu, 0xFFFFFFFFu), (0x0837, 4, 0xB99AFFA2u, 0xFFFFFFFFu),
                (0x083B, 4, 0x00990855u, 0xFFFFFFFFu), (0x084E, 3, 0x01004Cu, 0xFFFFFFu),
            }),
            // PucrunchSfxEncoder: SEI/LDA #$34/STA $01, LDX #$FF/TXS, LDX #$EF/LDA $0877,X/STA $00FF,X,
            // LDA $0867,X/STA $0056,X, JMP $0100, and the bit reader's ASL $57/BNE
            ("PUCrunch", new[]
            {
                (0x080D, 4, 0x8534A978u, 0xFFFFFFFFu), (0x0811, 4, 0x9AFFA201u, 0xFFFFFFFFu),
                (0x0815, 4, 0x77BDEFA2u, 0xFFFFFFFFu), (0x0819, 4, 0x00FF9D08u, 0xFFFFFFFFu),
                (0x0822, 4, 0x9D0867BDu, 0xFFFFFFFFu), (0x0865, 3, 0x01004Cu, 0xFFFFFFu),
                (0x094B, 4, 0x0ED05706u, 0xFFFFFFFFu),
            }),
            // CruelCrunchFormat.Loader (the rest lies at addresses that move with the stream):
            // SEI/LDA #$34/STA $01, LDX #0/LDA hiCD,X, STA $0100,X/INX/BNE, JMP $0135
            ("CruelCrunch", new[]
            {
                (0x080D, 4, 0x8534A978u, 0xFFFFFFFFu), (0x0811, 4, 0xBD00A201u, 0xFFFFFFFFu),
                (0x0817, 4, 0xE801009Du, 0xFFFFFFFFu), (0x081B, 4, 0x354CF7D0u, 0xFFFFFFFFu),
                (0x081F, 1, 0x01u, 0xFFu),
            }),
            // 6pack's own SFX (SixPack.Core SfxBuilder / SfxBuilderBackward behind the BASIC line):
            // the init part at $080D (LDX #$FF/TXS/SEI, LDA #$30/STA $01, ..., JMP $0100) and the
            // start of the core it copies to $0100, which follows the 75-byte copy-mode init at
            // $0858, the 53-byte in-place or backward init at $0842.
            ("ZX0 v1 (6pack sfx)", new[]
            {
                (0x080D, 4, 0x789AFFA2u, 0xFFFFFFFFu), (0x0811, 4, 0x018530A9u, 0xFFFFFFFFu),
                (0x0855, 3, 0x01004Cu, 0xFFFFFFu), (0x0858, 4, 0xFE84FFA0u, 0xFFFFFFFFu),
                (0x085C, 4, 0x84C8FF84u, 0xFFFFFFFFu), (0x0860, 4, 0xA940A2FDu, 0xFFFFFFFFu),
            }),
            ("ZX0 v1 (6pack sfx, in place)", new[]
            {
                (0x080D, 4, 0x789AFFA2u, 0xFFFFFFFFu), (0x0811, 4, 0x018530A9u, 0xFFFFFFFFu),
                (0x0815, 4, 0x41BDD2A2u, 0xFFFFFFFFu), (0x083F, 3, 0x01004Cu, 0xFFFFFFu),
                (0x0842, 4, 0xFE84FFA0u, 0xFFFFFFFFu), (0x0846, 4, 0x84C8FF84u, 0xFFFFFFFFu),
                (0x084A, 4, 0xA940A2FDu, 0xFFFFFFFFu),
            }),
            ("ZX0 v1 (6pack sfx, backward)", new[]
            {
                (0x080D, 4, 0x789AFFA2u, 0xFFFFFFFFu), (0x0811, 4, 0x018530A9u, 0xFFFFFFFFu),
                (0x0815, 4, 0x41BDDEA2u, 0xFFFFFFFFu), (0x083F, 3, 0x01004Cu, 0xFFFFFFu),
                (0x0842, 4, 0x84C8FFA0u, 0xFFFFFFFFu), (0x0846, 4, 0x8601A2FFu, 0xFFFFFFFFu),
                (0x084A, 4, 0xD080A2FEu, 0xFFFFFFFFu),
            }),
            // the ByteBoozer 2 core (LDX #0/LDA #$80/STA $FC/BNE, JSR $01BA/BCC) in the same two
            // forward layouts
            ("Byte Boozer v2.0", new[]
            {
                (0x080D, 4, 0x789AFFA2u, 0xFFFFFFFFu), (0x0811, 4, 0x018530A9u, 0xFFFFFFFFu),
                (0x0855, 3, 0x01004Cu, 0xFFFFFFu), (0x0858, 4, 0x80A900A2u, 0xFFFFFFFFu),
                (0x085C, 4, 0x08D0FC85u, 0xFFFFFFFFu), (0x0868, 4, 0x9001BA20u, 0xFFFFFFFFu),
            }),
            ("Byte Boozer v2.0", new[]
            {
                (0x080D, 4, 0x789AFFA2u, 0xFFFFFFFFu), (0x0811, 4, 0x018530A9u, 0xFFFFFFFFu),
                (0x0815, 4, 0x41BDD2A2u, 0xFFFFFFFFu), (0x083F, 3, 0x01004Cu, 0xFFFFFFu),
                (0x0842, 4, 0x80A900A2u, 0xFFFFFFFFu), (0x0846, 4, 0x08D0FC85u, 0xFFFFFFFFu),
                (0x0852, 4, 0x9001BA20u, 0xFFFFFFFFu),
            }),
        };
    }
}

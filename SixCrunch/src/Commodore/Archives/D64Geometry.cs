namespace SixCrunch.Commodore.Archives;

// D64 geometry: byte offset = (first sector of track + sector) * 256.
internal static class D64Geometry
{
    public const int SectorSize = 256;
    public const int StandardTracks = 35;
    /// <summary>
    /// The last track starts at sector 666 and has 17 sectors, giving 683 sectors.
    /// </summary>
    public const int StandardSize = 174848;   // 683 sectors * 256

    // sectors per track, indexed by track (1..35); index 0 is unused
    private static readonly int[] SectorsPerTrack =
    {
        0,
        21, 21, 21, 21, 21, 21, 21, 21, 21, 21,   // tracks 1-10
        21, 21, 21, 21, 21, 21, 21,               // 11-17
        19, 19, 19, 19, 19, 19, 19,               // 18-24
        18, 18, 18, 18, 18, 18,                   // 25-30
        17, 17, 17, 17, 17,                       // 31-35
    };

    // first linear sector number of each track, indexed by track - 1
    private static readonly int[] SectorStart =
    {
        0, 21, 42, 63, 84, 105, 126, 147, 168, 189, 210, 231, 252, 273, 294,
        315, 336, 357, 376, 395, 414, 433, 452, 471, 490, 508, 526, 544, 562,
        580, 598, 615, 632, 649, 666,
    };

    /// <summary>
    /// Only tracks 1..35 are valid; track 0 would index the unused slot.
    /// </summary>
    public static bool IsValid(int track, int sector)
        => track >= 1 && track <= StandardTracks && sector >= 0 && sector < SectorsPerTrack[track];

    /// <summary>
    /// Example: track 18 sector 0 is (357 + 0) * 256 = 91392. No range check is made here, so
    /// callers test IsValid first.
    /// </summary>
    public static int ByteOffset(int track, int sector)
        => (SectorStart[track - 1] + sector) * SectorSize;
}

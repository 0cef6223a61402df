using System;
using System.IO;

namespace SixCrunch.Commodore.Archives;

// A member belonging to a container image. `Body` is the plain (uncrunched)
// body. `RawName` is the member's real name in the container's PETSCII when
// it could not be carried by `Name` (16 bytes at most, may include 0xA0 padding).
internal readonly struct ArchiveMember
{
    public readonly string Name;
    public readonly CbmFileType Type;
    public readonly byte[] Body;
    public readonly byte[]? RawName;
    public readonly int RecordLength;

    public ArchiveMember(string name, CbmFileType type, byte[] body, byte[]? rawName = null, int recordLength = 0)
    {
        Name = name;
        Type = type;
        Body = body;
        RawName = rawName;
        RecordLength = recordLength;
    }
}

internal static class ArchiveUtil
{
    public const int SectorData = 254;
    public const byte ShiftSpace = 0xA0;

    public static CbmFileType FileTypeFromChar(char c) => char.ToUpperInvariant(c) switch
    {
        'P' => CbmFileType.Prg,
        'R' => CbmFileType.Rel,
        'U' => CbmFileType.Usr,
        'S' => CbmFileType.Seq,
        'D' => CbmFileType.Del,
        _ => CbmFileType.Prg,
    };

    /// <summary>
    /// Only the low three bits pick the type; values 5..7 are treated as USR.
    /// </summary>
    public static CbmFileType FileTypeFromByte(byte typeByte) => (typeByte & 0x07) switch
    {
        0 => CbmFileType.Del,
        1 => CbmFileType.Seq,
        2 => CbmFileType.Prg,
        3 => CbmFileType.Usr,
        4 => CbmFileType.Rel,
        _ => CbmFileType.Usr,
    };

    // Single-byte PETSCII for a name character; lowercase letters are
    // uppercased, characters outside 0x20..0xFF become a space.
    public static byte FromAsciiChar(char c)
    {
        if (c is >= 'a' and <= 'z')
        {
            // Uppercase ASCII letters give the byte values the name field stores for letters.
            return (byte)char.ToUpperInvariant(c);
        }
        return c >= 0x20 && c <= 0xFF ? (byte)c : (byte)0x20;
    }

    /// <summary>
    /// The letter index follows the file type's byte value with the low three bits kept.
    /// </summary>
    public static char TypeLetter(CbmFileType type) => "DSPUR"[(byte)type & 0x07];

    // ".prg" / ".seq" / ".usr" / ".del" / ".rel" classifier for plain-name
    // members; names without a known extension are PRG.
    public static (string BaseName, CbmFileType Type) SplitNameType(string name)
    {
        (string Ext, CbmFileType T)[] trim =
        [
            (".prg", CbmFileType.Prg), (".seq", CbmFileType.Seq),
            (".usr", CbmFileType.Usr), (".del", CbmFileType.Del), (".rel", CbmFileType.Rel),
        ];
        var lower = name.ToLowerInvariant();
        foreach (var (Ext, T) in trim)
        {
            if (lower.EndsWith(Ext, StringComparison.Ordinal))
            {
                // The original case of the base name is kept; only the extension test ignores
                // case.
                return (name[..^Ext.Length], T);
            }
        }
        return (name, CbmFileType.Prg);
    }

    public static void Emit(ICodecOutput output, in ArchiveMember m)
    {
        var info = new CodecMemberInfo
        {
            RawName = m.RawName ?? EncodeName16(m.Name),
            TypeCode = (int)m.Type,
            RecordLength = m.RecordLength > 0 ? m.RecordLength : null,
        };
        using var s = output.Create(m.Name, info);
        s.Write(m.Body, 0, m.Body.Length);
        s.Flush();
    }

    // A name written into a 16-character name field, padded with the
    // shifted-space pad.
    public static byte[] EncodeName16(string name)
    {
        var raw = new byte[16];
        for (int i = 0; i < 16; i++)
        {
            raw[i] = ShiftSpace;
        }
        int len = Math.Min(16, name.Length);
        for (int i = 0; i < len; i++)
        {
            raw[i] = FromAsciiChar(name[i]);
        }
        return raw;
    }

    public static string NameToString(ReadOnlySpan<byte> raw)
    {
        int len = raw.Length;
        // Trailing pad, NUL and space bytes are all trimmed, so names ending in spaces lose them.
        while (len > 0 && (raw[len - 1] == ShiftSpace || raw[len - 1] == 0x00 || raw[len - 1] == 0x20))
        {
            len--;
        }
        var chars = new char[len];
        for (int i = 0; i < len; i++)
        {
            byte b = raw[i];
            if (b is >= 0x20 and < 0x7F)
            {
                chars[i] = (char)b;
            }
            else if (b is >= 0xC1 and <= 0xDA)
            {
                chars[i] = (char)('A' + (b - 0xC1));
            }
            else
            {
                chars[i] = '_';
            }
        }
        return new string(chars);
    }
}

// Little-endian byte cursor over a container image; reads past the end
// yield zeros rather than throwing.
internal sealed class ArchiveReader
{
    private readonly byte[] _data;
    private int _pos;

    public ArchiveReader(byte[] data, int start = 0)
    {
        _data = data;
        _pos = start;
    }

    public int Position
    {
        get => _pos;
        set => _pos = value;
    }

    public int Length => _data.Length;
    public bool AtEnd => _pos >= _data.Length;
    public byte[] Data => _data;

    public byte Peek() => _pos < _data.Length ? _data[_pos] : (byte)0;
    public byte Next() => _pos < _data.Length ? _data[_pos++] : (byte)0;

    // Skips to the next digit (or CR) and parses up to six decimal digits.
    public int GetNumber()
    {
        // Stops at a CR so a missing number on a line returns 0 without reading the next line.
        while (_pos < _data.Length && !IsDigit(_data[_pos]) && _data[_pos] != 13)
        {
            _pos++;
        }
        int v = 0;
        // At most six digits keep the value within int range.
        for (int n = 0; _pos < _data.Length && IsDigit(_data[_pos]) && n < 6; n++)
        {
            v = v * 10 + (_data[_pos] - 0x30);
            _pos++;
        }
        return v;
    }

    public void SkipLine()
    {
        while (_pos < _data.Length)
        {
            byte b = _data[_pos++];
            if (b == 13)
            {
                break;
            }
        }
    }

    private static bool IsDigit(byte b) => b >= 0x30 && b <= 0x39;
}

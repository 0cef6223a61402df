using System.Collections.Generic;

namespace SixCrunch.Commodore.Exomizer;

/// <summary>
/// Bit-level output stream over a growable buffer.
/// _pos is the next write offset in the buffer; bytes below the end of the
/// buffer are overwritten, and a write at or past the end appends (padding
/// with zeros up to _pos first).
/// </summary>
internal sealed class ExomizerOutput
{
    private readonly List<byte> _buf;
    private uint _bitbuf;
    private int _pos;

    public ExomizerOutput(List<byte> buf)
    {
        _buf = buf;
        // Sentinel bit: once it has shifted up to 0x100, eight data bits are collected.
        _bitbuf = 1;
        _pos = buf.Count; // forces growth on first Byte()
    }

    public int Pos => _pos;

    public void Byte(int b)
    {
        byte v = (byte)(b & 0xff);
        // Acts as an if: inside the buffer, one byte is overwritten in place.
        while (_pos < _buf.Count)
        {
            _buf[_pos] = v;
            _pos++;
            return;
        }
        while (_pos > _buf.Count)
            _buf.Add(0);
        _buf.Add(v);
        _pos++;
    }

    public void Word(int word)
    {
        Byte(word & 0xff);
        Byte((word >> 8) & 0xff);
    }

    public void BitsFlush()
    {
        Byte((int)(_bitbuf & 0xff));
        if ((_bitbuf & 0x100) != 0)
            Byte(1);
        _bitbuf = 1;
    }

    public void Bits(int count, int val)
    {
        while (count-- > 0)
        {
            // val is consumed least significant bit first, and each new bit enters at bit 0, so
            // earlier bits end up higher in the byte.
            _bitbuf <<= 1;
            _bitbuf |= (uint)(val & 1);
            val >>= 1;
            if ((_bitbuf & 0x100) != 0)
            {
                Byte((int)(_bitbuf & 0xff));
                _bitbuf = 1;
            }
        }
    }

    /// <summary>
    /// A 1 followed by code zeros; for example, 3 gives 1000.
    /// </summary>
    public void GammaCode(int code)
    {
        Bits(1, 1);
        while (code-- > 0)
            Bits(1, 0);
    }
}

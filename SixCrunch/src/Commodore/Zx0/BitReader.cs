namespace SixCrunch.Commodore.Zx0;

/// <summary>
/// Reads a forward ZX0 stream: bytes and bits share one input, bits are taken MSB first from
/// whole bytes, and Elias gamma codes are interlaced (a continuation bit of 0, then a data bit).
/// With <c>inverted</c> (the modern V2 format) the data bits of the offset high part are inverted.
/// </summary>
internal sealed class BitReader {
	private readonly byte[] _data;
	private readonly bool _inverted;
	private int _bitByte;
	private int _bitMask;

	public BitReader(byte[] data, bool inverted) {
		_data = data;
		_inverted = inverted;
	}

	/// <summary>Bytes consumed so far, bit bytes included.</summary>
	public int BytePosition { get; private set; }

	public byte ReadByte() {
		if (BytePosition >= _data.Length)
			throw new InvalidDataException("ZX0 stream ends before its end marker.");
		return _data[BytePosition++];
	}

	public int ReadBit() {
		if (_bitMask == 0) {
			_bitByte = ReadByte();
			_bitMask = 0x80;
		}
		int bit = (_bitByte & _bitMask) != 0 ? 1 : 0;
		_bitMask >>= 1;
		return bit;
	}

	/// <summary>A length gamma: value 1, then data bits while the continuation bit is 0.</summary>
	public int ReadGamma() => ReadGammaPrefix(ReadBit());

	/// <summary>A length gamma whose first continuation bit was already read (bit 0 of an offset byte).</summary>
	public int ReadGammaPrefix(int firstBit) => ReadGammaFrom(firstBit, false);

	/// <summary>The offset high part plus one; 256 is the end marker.</summary>
	public int ReadOffsetHighByte() => ReadGammaFrom(ReadBit(), _inverted);

	private int ReadGammaFrom(int bit, bool invert) {
		int value = 1;
		while (bit == 0) {
			value = (value << 1) | (ReadBit() ^ (invert ? 1 : 0));
			bit = ReadBit();
		}
		return value;
	}
}

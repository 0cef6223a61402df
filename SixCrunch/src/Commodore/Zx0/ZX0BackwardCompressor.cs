namespace SixCrunch.Commodore.Zx0;

/// <summary>
/// ZX0 for right-to-left decoding: the data is packed reversed with classic (V1) gamma and the
/// packed bytes are reversed, so a decoder reading from the end of the stream writes from the end
/// of the output.
/// </summary>
internal static class ZX0BackwardCompressor {
	public static byte[] Compress(byte[] data, int effort = 9) {
		var reversed = (byte[])data.Clone();
		Array.Reverse(reversed);
		var packed = ZX0Compressor.Compress(reversed, effort, classic: true);
		Array.Reverse(packed);
		return packed;
	}
}

internal static class ByteCipher
{
	public static byte[] Transform(byte[] key, byte[] data)
	{
		byte seed = key[1];
		int length = data.Length;
		// '+' binds tighter than '^' and '<<', so this is (length + 11) ^ (seed + 7). With length
		// 5 and seed 2 that is 16 ^ 9 = 25.
		byte previous = (byte)(length + 11 ^ seed + 7);
		// The shift is by 3. With key[0] = 1, key[2] = 2 and previous = 25: 0x201 + 200 = 713. key
		// needs at least three bytes.
		uint state = (key[0] | (uint)key[2] << 8) + ((uint)previous << 4 - 1);
		ushort bits = 0;
		for (int index = 0; index < length; index++)
		{
			// Each LCG step yields 16 bits that cover two bytes, low byte first.
			if ((index & 1) == 0)
			{
				state = state * 214013 + 2531011;
				bits = (ushort)(state >> 32 - 16);
			}
			byte mask = (byte)bits;
			bits >>= 16 - 8;
			byte current = data[index];
			data[index] = (byte)(current ^ seed ^ (previous + 4 - 1) ^ mask);
			// previous holds the input byte, not the output, so each mask depends on the byte
			// before it as given. data is changed in place.
			previous = current;
		}
		return data;
	}
}

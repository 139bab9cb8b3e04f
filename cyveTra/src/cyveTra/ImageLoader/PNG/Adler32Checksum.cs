/*
 * Computes the Adler-32 checksum of a byte sequence, optionally limited to its first length bytes.
 */
using System.Collections.Generic;

namespace cyveTra.ImageLoader.PNG
{
	public static class Adler32Checksum
	{
		private const int AdlerModulus = 65521;

		public static int Calculate(IEnumerable<byte> data, int length = -1)
		{
			int sumA = 1;
			int sumB = 0;
			int count = 0;
			foreach (byte value in data)
			{
				if (length > 0 && count == length)
				{
					break;
				}
				sumA = (sumA + value) % AdlerModulus;
				sumB = (sumA + sumB) % AdlerModulus;
				count++;
			}
			// Large sumB values wrap to a negative int but keep the same 32-bit pattern.
			return sumB * 65536 + sumA;
		}
	}
}

using System;

namespace Welletec.Plm.Common.Protect
{
	// http://ru.wikipedia.org/wiki/RC5
	public class RC5CryptoAlgorithm
	{
		private readonly int _rounds;
		private readonly uint[] _keyTable;

		/// <summary>
		/// The key must be 1 to 255 bytes and rounds 1 to 255. The table holds 2*(rounds+1) words,
		/// which is 26 for 12 rounds.
		/// </summary>
		public RC5CryptoAlgorithm(byte[] key, int rounds)
		{
			if (key == null) throw new ArgumentNullException("key");
			if (key.Length < 1 || key.Length > 255) throw new ArgumentOutOfRangeException("key.Length");
			if (rounds < 1 || rounds > 255) throw new ArgumentOutOfRangeException("rounds");

			_rounds = rounds;
			_keyTable = BuildExpandedKeyTable(key, _rounds);
		}

		public (uint a, uint b) Encrypt(uint a, uint b)
		{
			a += _keyTable[0];
			b += _keyTable[1];
			// Each round consumes two table words, starting at index 2. The uint additions rely on
			// unchecked wraparound.
			for (int i = 1; i < _rounds + 1; i++)
			{
				a = RotateLeft(a ^ b, (int)b) + _keyTable[2 * i];
				b = RotateLeft(b ^ a, (int)a) + _keyTable[2 * i + 1];
			}

			return (a, b);
		}

		public (uint a, uint b) Decrypt(uint a, uint b)
		{
			for (int i = _rounds; i > 0; i--)
			{
				// Undoes Encrypt's steps in reverse order, b before a, from the last round down.
				b = RotateRight(b - _keyTable[2 * i + 1], (int)a) ^ a;
				a = RotateRight(a - _keyTable[2 * i], (int)b) ^ b;
			}
			b -= _keyTable[1];
			a -= _keyTable[0];

			return (a, b);
		}
		/// <summary>
		/// Строит расширенно-ключевую таблицу.
		/// </summary>
		/// <param name="key">
		/// Ключ.
		/// </param>
		/// <param name="rounds">
		/// Количество раундов шифровния/дешифрования.
		/// </param>
		private static uint[] BuildExpandedKeyTable(byte[] key, int rounds)
		{
			// length of key in bytes
			int keyBytesLength = key.Length;

			// count of 32-bit words in key
			int countOfKeyWords = (keyBytesLength % 4 > 0) ? keyBytesLength / 4 + 1 : keyBytesLength / 4;

			// L array - temporary array of words of input key
			uint[] L = new uint[countOfKeyWords];

			//	from the RC5 paper:
			//		for i = b – 1 downto 0 do L[i/u] = (L[i/u] <<< 8) + K[i];
			for (int i = keyBytesLength - 1; i >= 0; i--)
			{
				// Packs key bytes little-endian, so key[i] ends up in byte i%4 of L[i/4]. A
				// 64-byte key fills 16 words.
				L[i / 4] = RotateLeft(L[i / 4], 8) + key[i];
			}

			// calculate real table size (then section 6.3 of RC5 paper):
			int keyTableSize = 2 * (rounds + 1);

			// S array - "expanded key" (or "subkey" or "round key")
			uint[] S = new uint[keyTableSize];

			// initialize S with magic numbers (then section 5.2 of RC5 paper):
			S[0] = 0xB7E15163; // this number P32 = Odd[(e - 2)2^32], e = 2.718281828459 is the natural log base
			for (int i = 1; i < keyTableSize; i++) // this number Q32  = Odd[(f - 1)2^32], f = 1.618033988750 is the golden ratio
				S[i] = S[i - 1] + 0x9E3779B9;

			uint iA = 0;                     // working value in loop
			uint iB = 0;                     // working value in loop

			// then comment "for k = 0 ..."(it's pretty near as section 6.3 of RC5 paper):
			int loopStepsCount = 3 * Math.Max(keyTableSize, countOfKeyWords);

			// Runs 3*max(table words, key words) steps, which is 78 for 12 rounds and a 64-byte
			// key. k and j wrap independently.
			for (int step = 0, k = 0, j = 0; step < loopStepsCount; step++)
			{
				//	from the RC5 paper:
				//		x = S[k] = (S[k] + x + y) <<< 3
				iA = S[k] = RotateLeft(S[k] + iA + iB, 3);

				//	from the RC5 paper:
				//		y = L[j] = (L[j] + x + y) <<< (x + y)
				iB = L[j] = RotateLeft(L[j] + iA + iB, (int)(iA + iB));

				//	from the RC5 paper - comment:
				//		(the values x and y start off as zero here, and then are set to different values within the loop)
				// for comments see "from the paper"
				k = (k + 1) % keyTableSize;
				j = (j + 1) % countOfKeyWords;
			}

			return S;
		}

		/// <summary>
		/// Бьтовый циклический сдвиг влево.
		/// </summary>
		private static uint RotateLeft(uint a, int offset)
		{
			// C# masks uint shift counts to 5 bits, so -offset acts as 32-offset. Offset 3 gives
			// a<<3 | a>>29, and offset 0 returns a unchanged.
			return a = (a << offset) | (a >> -offset);
		}

		/// <summary>
		/// Бьтовый циклический сдвиг вправо.
		/// </summary>
		private static uint RotateRight(uint a, int offset)
		{
			return a = (a >> offset) | (a << -offset);
		}
	}
}

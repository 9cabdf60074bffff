/*
 * Encrypts and decrypts text with RC5 (12 rounds) under a 64-byte key built from a caller string.
 * Encrypt pads the text bytes with eight spaces, runs RC5 over each full 8-byte block and copies
 * any shorter tail unchanged. Decrypt undoes the blocks the same way and trims trailing spaces.
 * Both derive the key through EnvolveKey, so the same key string is needed on each side.
 */
using System;
using System.IO;
using System.Text;

namespace Welletec.Plm.Common.Protect
{
	public class ApplicationTokenCryptoAlgorithm
	{
		public static string Encrypt(string key, string text)
		{
			RC5CryptoAlgorithm rc5 = new RC5CryptoAlgorithm(EnvolveKey(key), 12);
			byte[] data = new byte[text.Length + 8];
			CurrentEncoding.Current.GetBytes(text, 0, text.Length, data, 0);
			for (int i = text.Length; i < data.Length; i++)
			{
				data[i] = 32;
			}
			byte[] encrypted = new byte[data.Length];
			var stream = new BinaryWriter(new MemoryStream(encrypted, true));
			// Rounds down to a multiple of 8. For a 5-character text, data holds 13 bytes: one
			// block is encrypted and the last 5 bytes are copied as they are.
			long length = data.Length & ~0x7L;
			int j = 0;
			while (j < length)
			{
				uint a = BitConverter.ToUInt32(data, j);
				j += 4;
				uint b = BitConverter.ToUInt32(data, j);
				j += 4;
				uint na, nb;
				(na, nb) = rc5.Encrypt(a, b);
				stream.Write(na);
				stream.Write(nb);
			}
			for (; j < data.Length; j++)
			{
				encrypted[j] = data[j];
			}
			return CurrentEncoding.GetString(encrypted);
		}

		public static string Decrypt(string key, string cryptedText)
		{
			byte[] encrypted = CurrentEncoding.GetBytes(cryptedText);
			RC5CryptoAlgorithm rc5 = new RC5CryptoAlgorithm(EnvolveKey(key), 12);
			byte[] decoded = new byte[encrypted.Length];
			var stream = new BinaryWriter(new MemoryStream(decoded, true));
			// Same rounding as in Encrypt, so the plain tail left there is copied back unchanged.
			long length = encrypted.Length & ~0x7L;
			int i = 0;
			while (i < length)
			{
				uint a = BitConverter.ToUInt32(encrypted, i);
				i += 4;
				uint b = BitConverter.ToUInt32(encrypted, i);
				i += 4;
				uint na, nb;
				(na, nb) = rc5.Decrypt(a, b);
				stream.Write(na);
				stream.Write(nb);
			}
			for (; i < decoded.Length; i++)
			{
				decoded[i] = encrypted[i];
			}
			// TrimEnd drops the padding, and with it any spaces the original text ended with.
			return CurrentEncoding.GetString(decoded).TrimEnd(' ');
		}

		private static byte[] EnvolveKey(string key)
		{
			byte[] bts = Encoding.ASCII.GetBytes(key);
			// The key needs at least seven ASCII characters for these two writes. Its bytes are
			// then repeated cyclically to fill 64, so an 8-character key appears eight times.
			bts[3] = 34;
			bts[6] = 31;
			byte[] envolvedBytes = new byte[64];
			for (int i = 0; i < envolvedBytes.Length; i++)
			{
				envolvedBytes[i] = bts[i % bts.Length];
			}
			return envolvedBytes;
		}
	}
}

using System.Text;

namespace Welletec.Plm.Common.Protect
{
	/// <summary>
	/// Single-byte encoding (Latin-1) that maps every byte to one char and back, so encrypted bytes
	/// can travel through a string unchanged.
	/// </summary>
	public static class CurrentEncoding
	{
		public static Encoding Current { get; } = Encoding.GetEncoding(28591);

		public static byte[] GetBytes(string text)
		{
			return Current.GetBytes(text);
		}

		public static string GetString(byte[] bytes)
		{
			return Current.GetString(bytes);
		}
	}
}

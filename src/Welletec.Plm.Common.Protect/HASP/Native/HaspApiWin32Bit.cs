/*
 * Passes Login, Logout and Encrypt straight to the 32-bit native HASP library. Encrypt sends the
 * buffer's full length, and the array is marshalled in and out, so the result lands in the
 * caller's array.
 */
using System.Runtime.InteropServices;

namespace Welletec.Plm.Common.Protect.HASP.Native
{
	internal class HaspApiWin32Bit : HaspNativeApi
	{
		[DllImport("hasp_windows_46707.dll")]
		public static extern HaspStatus hasp_login(int feature_id, string vendor_code, ref int handle);

		[DllImport("hasp_windows_46707.dll")]
		public static extern HaspStatus hasp_logout(int handle);

		[DllImport("hasp_windows_46707.dll")]
		public static extern HaspStatus hasp_encrypt(int handle, [In, Out] byte[] data, int length);

		public override HaspStatus Login(int featureId, string vendorCode, ref int handle)
		{
			return hasp_login(featureId, vendorCode, ref handle);
		}

		public override HaspStatus Logout(int handle)
		{
			return hasp_logout(handle);
		}

		public override HaspStatus Encrypt(int handle, byte[] buffer)
		{
			return hasp_encrypt(handle, buffer, buffer.Length);
		}
	}
}

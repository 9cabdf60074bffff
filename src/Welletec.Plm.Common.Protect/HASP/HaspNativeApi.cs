/*
 * Abstract set of the three dongle calls used here, with one implementation per process bitness.
 */
namespace Welletec.Plm.Common.Protect.HASP
{
	internal abstract class HaspNativeApi
	{
		public abstract HaspStatus Login(int featureId, string vendorCode, ref int handle);

		public abstract HaspStatus Encrypt(int handle, byte[] buffer);

		public abstract HaspStatus Logout(int handle);
	}
}

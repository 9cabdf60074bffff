/*
 * Gives names to the integer results of the HASP calls. Each member's number must stay as it is
 * for a raw result cast to this enum to match, and a result not listed still casts but has no
 * name.
 */
namespace Welletec.Plm.Common.Protect.HASP
{
	/// <summary>
	/// Status codes returned by the HASP API functions.
	/// </summary>
	public enum HaspStatus
	{
		StatusOk = 0,
		AccessDenied = 5,
		ContainerNotFound = 7,
		DriverTooOld = 11,
		SystemError = 13,
		DriverNotFound = 14,
		KeyIdNotFound = 18,
		FeatureNotImplemented = 28,
		FeatureNotFound = 31,
		LocalCommErr = 33,
		TooManyUsers = 38,
		BrokenSession = 39,
		RemoteCommErr = 40,
		FeatureExpired = 41,
		SecureChannelError = 46,
		InvalidProduct = 61,
		CloneDetected = 64,
		LicenseRehosted = 70,
		AlreadyLoggedIn = 502,
		AlreadyLoggedOut = 503
	}
}

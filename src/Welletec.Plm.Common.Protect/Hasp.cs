/*
 * Holds one dongle session for a feature ID. The constructor picks the native wrapper that matches
 * the process bitness. Login stores the session handle, Encrypt uses it, and Logout or Dispose
 * clear it.
 */
using System;
using Welletec.Plm.Common.Protect.HASP;
using Welletec.Plm.Common.Protect.HASP.Native;

namespace Welletec.Plm.Common.Protect
{
	internal class Hasp : IDisposable
	{
		protected readonly HaspNativeApi haspApi;
		private readonly int _featureId;
		private int _sessionHandle;
		private bool _isLoggedIn;

		public Hasp(int featureId)
		{
			_featureId = featureId;
			haspApi = Environment.Is64BitProcess
				? (HaspNativeApi)new HaspApiWin64Bit()
				: new HaspApiWin32Bit();
		}

		public HaspStatus Login(string vendorCode)
		{
			var status = haspApi.Login(_featureId, vendorCode, ref _sessionHandle);
			// AlreadyLoggedIn also counts as a live session, so a repeated login does not read as
			// a failure.
			_isLoggedIn = status == HaspStatus.StatusOk || status == HaspStatus.AlreadyLoggedIn;
			return status;
		}

		public bool IsLoggedIn()
		{
			return _isLoggedIn;
		}

		public HaspStatus Logout()
		{
			var logoutResult = haspApi.Logout(_sessionHandle);
			// State is cleared only on these two results; Dispose clears it regardless of what
			// Logout returned.
			if (logoutResult == HaspStatus.StatusOk || logoutResult == HaspStatus.AlreadyLoggedOut)
			{
				_isLoggedIn = false;
				_sessionHandle = 0;
			}

			return logoutResult;
		}

		public HaspStatus Encrypt(byte[] buffer)
		{
			return haspApi.Encrypt(_sessionHandle, buffer);
		}

		public void Dispose()
		{
			if (_isLoggedIn)
			{
				Logout();
			}
			_isLoggedIn = false;
			_sessionHandle = 0;
		}
	}
}

/*
 * Keeps a license checked in the background. Acquire starts a timer that runs EnsureLocked at once
 * and then every minute, under a lock. Each check records whether it succeeded, plus "OK" or the
 * exception message. Release stops the timer and closes the session under the same lock.
 */
using System;
using System.Threading;

namespace Welletec.Plm.Common.Protect
{
	public class ServerLicense : IDisposable
	{
		private readonly HaspLicense _license;
		private readonly object _lock = new object();
		private readonly Timer _checkLicenseStatusTimer;

		private volatile bool _licenseAcquired;
		private volatile string _status;

		public bool IsLicenseAcquired
		{
			get
			{
				lock (_lock)
				{
					return _licenseAcquired;
				}
			}
		}

		public string Status
		{
			get
			{
				lock (_lock)
				{
					return _status;
				}
			}
		}

		public ServerLicense(int futureId)
		{
			// Created without a schedule, so no check runs until Acquire is called.
			_checkLicenseStatusTimer = new Timer(CheckLicenseStatus);
			_license = new HaspLicense(futureId);
		}

		public void Dispose()
		{
			_checkLicenseStatusTimer.Dispose();
			_license.Dispose();
		}

		private void CheckLicenseStatus(object state)
		{
			lock (_lock)
			{
				try
				{
					_license.EnsureLocked();
					_licenseAcquired = true;
					_status = "OK";
				}
				catch (Exception ex)
				{
					_status = ex.Message;
					_licenseAcquired = false;
				}
			}
		}

		public void Acquire()
		{
			_checkLicenseStatusTimer.Change(TimeSpan.Zero, TimeSpan.FromMinutes(1));
		}

		public void Release()
		{
			_checkLicenseStatusTimer.Change(-1, -1);
			// Taking the lock waits for any check already running before the session is closed.
			lock (_lock)
			{
				_license.Unlock();
			}
		}
	}
}

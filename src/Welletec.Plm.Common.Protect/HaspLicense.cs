/*
 * Manages a license held through a hardware key for one feature ID. Lock opens a fresh session
 * with retries and throws HaspException on failure. CheckStatus and EnsureLocked probe the open
 * session by encrypting a small buffer, and EnsureLocked logs in again when the probe fails. All
 * calls share the single _handle field.
 */
using System;
using System.Threading;
using Welletec.Plm.Common.Protect.HASP;

namespace Welletec.Plm.Common.Protect
{
	public class HaspLicense: IDisposable
	{
		/// <summary>
		/// Tries per dongle call in DoAttempt, 200 ms apart.
		/// </summary>
		private const int MaxAttempts = 3;
		
		#region Модифицированный ключ аппаратной защиты
		private readonly int _futureId;
		private readonly string _vendorCode =
			"YOUR_HASP_VENDOR_CODE";
		#endregion
		private Hasp _handle = null;

		public HaspLicense(string futureId)
			: this(int.Parse(futureId))
		{
		}

		public HaspLicense(int futureId)
		{
			_futureId = futureId;
		}

		public void Dispose()
		{
			Unlock();
		}

		public bool IsLocked
		{
			get { return _handle?.IsLoggedIn() ?? false; }
		}

		public void EnsureLocked()
		{
			// With no session the probe is skipped and Lock runs straight away; Lock throws if the
			// login fails.
			if (!IsLocked || TryCheckStatusInternal() != HaspStatus.StatusOk)
			{
				Lock();
			}
		}

		public void Lock()
		{
			var status = TryLockInternal();

			if (status != HaspStatus.StatusOk)
			{
				ThrowException(status);
			}
		}

		public void Unlock()
		{
			_handle?.Dispose();
			_handle = null;
		}

		public void CheckStatus()
		{
			if (TryCheckStatusInternal() != HaspStatus.StatusOk)
			{
				// Reports BrokenSession whatever status the probe returned.
				ThrowException(HaspStatus.BrokenSession);
			}
		}

		private HaspStatus TryLockInternal()
		{
			Unlock();

			_handle = new Hasp(_futureId);
			var loginResult = DoAttempt(() => _handle.Login(_vendorCode));

			if (loginResult != HaspStatus.StatusOk)
			{
				Unlock();
			}

			return loginResult;
		}

		private HaspStatus TryCheckStatusInternal()
		{
			if (_handle == null)
			{
				return HaspStatus.BrokenSession;
			}

			// Sixteen zero bytes; only the call's status is used, and the encrypted content is
			// discarded.
			var inBuffer = new byte[16];
			return DoAttempt(() => _handle.Encrypt(inBuffer));
		}

		private HaspStatus DoAttempt(Func<HaspStatus> func)
		{
			for (var i = 1; i <= MaxAttempts; i++)
			{
				var loginResult = func();

				// StatusOk and BrokenSession end at once and other statuses are retried. For
				// example, three failures take two 200 ms pauses and return the third status.
				switch (loginResult)
				{
					case HaspStatus.StatusOk:
					case HaspStatus.BrokenSession:
						return loginResult;
					default:
						if (i == MaxAttempts)
						{
							return loginResult;
						}
						break;
				}

				Thread.Sleep(200);
			}

			return HaspStatus.SystemError;
		}

		private void ThrowException(HaspStatus status)
		{
			// The message is the text for the status, then the feature ID and the numeric status
			// code on a second line.
			throw new HaspException($"{GetHaspMessage(status)}\nFeature ID: {_futureId}; Error code: {(int) status}");
		}

		private static string GetHaspMessage(HaspStatus status)
		{
			// Russian user messages for these cases: success, no license for the product, license
			// expired, key not found or license manager not responding, and a generic error for
			// anything else.
			switch (status)
			{
				case HaspStatus.StatusOk:
					return "Операция выполнена успешно";
				case HaspStatus.AccessDenied:
				case HaspStatus.FeatureNotImplemented:
				case HaspStatus.FeatureNotFound:
				case HaspStatus.TooManyUsers:
				case HaspStatus.InvalidProduct:
					return "Не обнаружена лицензия на данный продукт";
				case HaspStatus.FeatureExpired:
					return "Истек срок действия лицензии на продукт";
				case HaspStatus.ContainerNotFound:
				case HaspStatus.DriverTooOld:
				case HaspStatus.DriverNotFound:
				case HaspStatus.KeyIdNotFound:
				case HaspStatus.LocalCommErr:
				case HaspStatus.BrokenSession:
				case HaspStatus.RemoteCommErr:
				case HaspStatus.SecureChannelError:
				case HaspStatus.CloneDetected:
				case HaspStatus.LicenseRehosted:
					return "Не обнаружен ключ аппаратной защиты или не отвечает менеджер лицензий";
				default:
					return "При обращении к ключу защиты произошла ошибка";
			}
		}
	}
}

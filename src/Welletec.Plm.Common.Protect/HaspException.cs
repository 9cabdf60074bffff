/*
 * Exception thrown by HaspLicense when a dongle login or status check fails.
 */
using System;

namespace Welletec.Plm.Common.Protect
{
	public class HaspException : Exception
	{
		public HaspException(string message) : base(message)
		{
		}
	}
}

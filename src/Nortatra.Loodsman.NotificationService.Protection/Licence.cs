/*
 * Acquires and releases a HASP licence for feature 661 through one static HaspLicense that Lock
 * and UnLock share and that either one creates on first use. Both retry once a second up to 20
 * times and log each failed attempt to the console with its index. UnLock disposes the instance
 * when it finishes.
 */
using System;
using System.Threading;

namespace Nortatra.Loodsman.NotificationService.Protection
{
    public class Licence
    {
        const int HaspFeatureId = 661;

        private static Welletec.Plm.Common.Protect.HaspLicense _hasp;

        public static bool Lock(out Exception exeption)
        {
            exeption = null;
            _hasp = _hasp ?? new Welletec.Plm.Common.Protect.HaspLicense(HaspFeatureId);
            bool locked = false;
            try
            {
                // Makes up to 20 attempts, one second apart. Returns true as soon as CheckStatus
                // leaves IsLocked set; otherwise the result is the locked flag from the last
                // attempt.
                for (var i = 0; i < 20; i++)
                {
                    try
                    {
                        if (!locked)
                        { _hasp.Lock(); locked = true; }
                        _hasp.CheckStatus();
                        if (_hasp.IsLocked)
                        {
                            return true;
                        }
                    }
                    catch(Exception e)
                    {
                        // Reset so the next attempt calls Lock again instead of only rechecking
                        // the status.
                        locked = false;
                        Console.WriteLine($"{i}: {e.Message}");
                    }
	            Thread.Sleep(1000);
                }
            }
            catch (Exception e)
            {
                exeption = e;
                return locked;
            }

            return locked;
        }

        public static bool UnLock(out Exception exeption)
        {
            exeption = null;

            try
            {
                _hasp = _hasp ?? new Welletec.Plm.Common.Protect.HaspLicense(HaspFeatureId);
                var unLock = false;
                try
                {
                    // The loop runs all 20 iterations, about 20 seconds in total, because no path
                    // leaves it early. Unlock is called only until one call succeeds.
                    for (int i = 0; i < 20; i++)
                    {
                        try
                        {
                            if (!unLock)
                            {
                                _hasp.Unlock();
                                unLock = true;
                            }
                        }
                        catch(Exception e)
                        {
                            // Keeps the latest failure and is not cleared when a later attempt
                            // succeeds.
                            exeption = e;
                            unLock = false;
                            Console.WriteLine($"{i}: {e.Message}");
                        }
	                Thread.Sleep(1000);
                    }
                }
                catch (Exception e)
                {
                    exeption = e;
                    return unLock;
                }

                return unLock;
            }
            finally
            {
                // Runs on every path, including both returns above.
                _hasp.Dispose();
            }
        }
    }
}

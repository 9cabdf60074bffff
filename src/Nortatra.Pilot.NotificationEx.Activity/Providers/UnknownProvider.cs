/*
 * Fallback provider that returns the same placeholder for every keyword and object. A null or
 * empty placeholder argument is replaced by ***.
 */
using Welletec.Pilot.DataClasses;

namespace Nortatra.Pilot.NotificationEx.Activity.Providers
{
    public class UnknownProvider : INumeratorKeywordProvider<INObject>
    {
        private const string DEFAULT_PLACEHOLDER = @"***";
        private readonly string _placeholder;

        public UnknownProvider(string placeholder) => _placeholder = string.IsNullOrEmpty(placeholder) ? DEFAULT_PLACEHOLDER : placeholder;

        public object GetValue(INObject obj, string keyword) => _placeholder;
    }
}

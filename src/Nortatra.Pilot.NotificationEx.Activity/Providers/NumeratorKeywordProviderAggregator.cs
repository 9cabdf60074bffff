/*
 * Merges several keyword providers into one. Providers are asked in sequence order, and asking
 * stops at the first non-null value, so earlier providers win and later ones aren't called. If
 * every provider returns null, so does the aggregator.
 */
using System.Collections.Generic;
using System.Linq;

namespace Nortatra.Pilot.NotificationEx.Activity.Providers
{
    public class NumeratorKeywordProviderAggregator<T> : INumeratorKeywordProvider<T>
    {
        private readonly IEnumerable<INumeratorKeywordProvider<T>> _providers;

        public NumeratorKeywordProviderAggregator(IEnumerable<INumeratorKeywordProvider<T>> providers)
        {
            _providers = providers;
        }

        public object GetValue(T obj, string keyword) => _providers.Select(x => x.GetValue(obj, keyword)).FirstOrDefault(x => x != null);
    }
}

/*
 * Treats each keyword as a path and resolves it against the resolver context through the backend.
 * It returns the first result, or null when the path yields nothing.
 */
using Welletec.Pilot.DataModifier;
using Nortatra.Pilot.NotificationEx.Activity.Core;
using System;
using System.Linq;

namespace Nortatra.Pilot.NotificationEx.Activity.Providers
{
    internal class NotificationKeywordProvider : INumeratorKeywordProvider<ResolverContext>
    {
        private readonly IModifierBackend _backend;

        public NotificationKeywordProvider(IModifierBackend backend) => _backend = backend ?? throw new ArgumentNullException(nameof(backend));

        public object GetValue(ResolverContext resolverContext, string keyword) =>
            PathResolver.Resolve<object>(keyword, resolverContext, _backend)
                .FirstOrDefault();
    }
}

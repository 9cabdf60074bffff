/*
 * Supplies plugins as Lazy wrappers, so each instance is created only when its Value is first
 * read.
 */
using System;
using System.Collections.Generic;
using Nortatra.Loodsman.NotificationService.Common;

namespace Nortatra.Loodsman.NotificationService.Core.Plugin
{
    public interface IPluginContainer
    {
        IEnumerable<Lazy<INotificationAddon>> Plugins { get; }
    }
}

/*
 * Discovers notification add-ons through MEF when the container is constructed. One catalog
 * combines this assembly's own file with every *.Addon.dll in the immediate subfolders of a
 * Plugins folder next to it. The container built from that catalog is asked once for all
 * INotificationAddon exports. These are kept as lazy entries, so each add-on is created only when
 * its Value is first read.
 */
using Nortatra.Loodsman.NotificationService.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.IO;
using System.Reflection;

namespace Nortatra.Loodsman.NotificationService.Core.Plugin
{
    public class PluginContainer : IPluginContainer
    {
        private  CompositionContainer _container;
        private IEnumerable<Lazy<INotificationAddon>> _plugins;
        
      
        public PluginContainer()
        {
            Init();

        }

        private void Init()
        {
            InitContainer();
            _plugins = _container.GetExports<INotificationAddon>();
        }

        private void InitContainer()
        {
            // This is the location of the assembly that called this method, and its directory
            // anchors both catalogs.
            string exeLocation = Assembly.GetCallingAssembly().Location;
            var aggregateCatalog = new AggregateCatalog();
            aggregateCatalog.Catalogs.Add(
                new DirectoryCatalog(
                    Path.GetDirectoryName(exeLocation),
                    "Nortatra.Loodsman.NotificationService.Core.dll"));

            var pluginsPath = Path.Combine(Path.GetDirectoryName(exeLocation), "Plugins");
            if (Directory.Exists(pluginsPath))
            {
                var directories = Directory.GetDirectories(pluginsPath);

                foreach (var directory in directories)
                {
                    // Only files matching *.Addon.dll inside each subfolder are scanned; files
                    // placed directly in Plugins are ignored.
                    var catalog = new DirectoryCatalog(directory, "*.Addon.dll");
                    aggregateCatalog.Catalogs.Add(catalog);
                }
            }

            _container = new CompositionContainer(aggregateCatalog);
            var batch = new CompositionBatch();
            _container.Compose(batch);
        }

        public IEnumerable<Lazy<INotificationAddon>> Plugins => _plugins;
    }
}

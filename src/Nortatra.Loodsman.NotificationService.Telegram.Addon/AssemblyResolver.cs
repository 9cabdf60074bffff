/*
 * Loads assemblies the runtime cannot find by looking for a matching .dll in the folder of the
 * executing assembly. One shared instance is reached through Default. Subscribe attaches its
 * handler to the current AppDomain's AssemblyResolve event. After that, each failed lookup maps
 * the requested simple name to a file in ExecutingPath and loads that file if it exists.
 */
using System;
using System.IO;
using System.Reflection;

namespace Nortatra.Loodsman.NotificationService.Telegram.Addon
{
    /// <summary>
    ///     Костыль
    /// </summary>
    public sealed class AssemblyResolver : MarshalByRefObject
    {
        #region Fields

        /// <summary>
        /// Cached directory. Null or empty means the next read of ExecutingPath recomputes it.
        /// </summary>
        string _executingPath;
        private static AssemblyResolver _default;

        #endregion

        #region Properties

        /// <summary>
        ///     Путь к запущенной DLL
        /// </summary>
        public string ExecutingPath
        {
            get
            {
                if (!string.IsNullOrEmpty(_executingPath))
                    return _executingPath;

                // Computed on first read from the location of the assembly holding this code, then
                // stored. A non-empty value set from outside is returned instead.
                return _executingPath = Path.GetDirectoryName(
                    Assembly.GetExecutingAssembly().Location);
            }
            set { _executingPath = value; }
        }

        /// <summary>
        ///     Singleton
        /// </summary>
        public static AssemblyResolver Default
        {
            get
            {
                // Created on first read. Assigning null through the setter makes the next read
                // create a fresh instance.
                if (_default == null)
                    _default = new AssemblyResolver();

                return _default;
            }
            set
            {
                _default = value;
            }
        }

        #endregion

        #region Methods

        private AssemblyResolver()
        {
        }

        /// <summary>
        /// Включим обработчик разрешения сборок
        /// </summary>
        public void Subscribe()
        {
            // Removing first leaves at most one registration, so repeated Subscribe calls do not
            // run the handler twice per lookup.
            Unsubscribe();

            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
        }

        /// <summary>
        ///     Выключим обработчик разрешения сборок
        /// </summary>
        public void Unsubscribe()
        {
            AppDomain.CurrentDomain.AssemblyResolve -= OnAssemblyResolve;
        }

        string GetFullPath(string path, string name)
        {
            string result = Path.Combine(path, name);
            // The check is case-sensitive. For example, "Foo.Bar" becomes "<dir>\Foo.Bar.dll".
            if (!result.EndsWith(".dll"))
                result += ".dll";
            return result;
        }

        Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            var assemblyName = new AssemblyName(args.Name);

            var fullPath = GetFullPath(ExecutingPath, assemblyName.Name);

            if (File.Exists(fullPath))
                return Assembly.LoadFrom(fullPath);

            // Null tells the runtime that this handler could not supply the assembly.
            return null;
        }

        #endregion
    }
}

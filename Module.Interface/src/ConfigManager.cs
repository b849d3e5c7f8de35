/*
 * Discovers and creates configurator add-ins: types in DLLs beside the entry assembly that
 * implement IEventConfig. Both steps run once, in the private constructor, on first access to
 * Instance, and Lazy keeps that construction to a single run. SearchForConfigAssemblies inspects
 * each DLL through reflection-only loading and records the file and type. LoadConfigs then loads
 * those files for execution, creates one instance per record and keeps those that cast to
 * IEventConfig. Configs returns that list itself, and nothing here rebuilds it after startup.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using Pridavan.Base.Logging;

namespace Module.Interface
{
    public class ConfigManager
    {
        private static readonly Lazy<ConfigManager> smInstance = new Lazy<ConfigManager>(() => new ConfigManager());

        public static ConfigManager Instance
        {
            get
            {
                return smInstance.Value;
            }
        }

        /// <summary>
        /// Discovery results: the DLL path and a reflection-only Type, whose full name is all that
        /// loading uses.
        /// </summary>
        private List<ConfigAssembly> mConfigs;
        private List<IEventConfig> mActiveConfigs;

        public List<IEventConfig> Configs
        {
            get
            {
                return mActiveConfigs;
            }
        }

        private class ConfigAssembly
        {
            public string Dll
            {
                get;
                set;
            }

            public Type Type
            {
                get;
                set;
            }
        }

        private ConfigManager()
        {
            LOG.INFO("Config Manager Starting.");

            mConfigs                    = new List<ConfigAssembly>();
            mActiveConfigs              = new List<IEventConfig>();

            SearchForConfigAssemblies();
			LoadConfigs();
        }

        #region Internal Functions

        private void LoadConfigs()
        {
            // A library that fails to load or construct is logged and skipped; one bad add-in does
            // not stop the rest.
            mConfigs.ForEach(provider =>
			{
				try
				{
					// A reflection-only type cannot be instantiated, so the file is loaded again
					// by path and the type fetched by its full name.
					var assembly = Assembly.LoadFile(provider.Dll);
					var type = assembly.GetType(provider.Type.FullName);
					// Needs a parameterless constructor; a constructor that throws ends up in the
					// catch below.
					var instance = Activator.CreateInstance(type);
					// A type whose interface only matched by name fails the cast and is left out.
					var config = instance as IEventConfig;

					if (config != null)
						mActiveConfigs.Add(config);
				}
				catch (Exception ex)
				{
					LOG.WARN("Cannot load configurator " + provider.Dll, ex);
				}
			});
        }

        #endregion

        #region Discovery Functions

        private void SearchForConfigAssemblies()
        {
            mConfigs.Clear();

            var assembly = Assembly.GetEntryAssembly();
            // Turns the CodeBase URI into a local path so the folder name can be extracted.
            var location = new Uri(assembly.CodeBase).LocalPath;
            location = Path.GetDirectoryName(location);

            // Reflection-only loading does not resolve references by itself; this handler supplies
            // them while GetTypes reads each file.
            AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += CurrentDomain_ReflectionOnlyAssemblyResolve;

            // Only the top folder is scanned.
            var files = new List<string>(Directory.GetFiles(location, "*.dll"));
            files.ForEach(name =>
            {
                // A DLL that cannot be loaded, or whose types cannot be read, is skipped silently
                // with nothing recorded.
                try
                {
                    var asm = Assembly.ReflectionOnlyLoadFrom(name);
                    var types = new List<Type>(asm.GetTypes());

                    types.ForEach(type =>
                    {
                        // The search string is passed as the filter criterion, and an interface
                        // counts when its full name contains it. So
                        // "Module.Interface.IEventConfig" matches itself, and any longer name that
                        // begins with it matches too.
                        var configInterfaces = type.FindInterfaces((t, c) => {
                            return t.ToString().Contains(c.ToString());
                        }, "Module.Interface.IEventConfig");

                        if (configInterfaces != null && configInterfaces.Length > 0)
                        {
                            mConfigs.Add(new ConfigAssembly()
                            {
                                Dll = name,
                                Type = type,
                            });
                        }
                    });
                }
                catch
                {
                }
            });
        }

        private Assembly CurrentDomain_ReflectionOnlyAssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                // Resolves the referenced assembly by its display name; on failure it logs the
                // name and throws rather than returning null.
                return Assembly.ReflectionOnlyLoad(args.Name);
            }
            catch
            {
                LOG.WARN("Cannot find dependent {0}", args.Name);
                throw new Exception(string.Format(@"Cannot find dependent {0}", args.Name));
            }
        }

        #endregion
    }
}

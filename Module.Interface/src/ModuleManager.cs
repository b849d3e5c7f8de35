/*
 * Discovers, creates and holds plugin modules and services found in DLLs beside the entry
 * assembly. On first access to Instance, the private constructor runs SearchForModuleAssemblies.
 * It inspects every DLL through reflection-only loading and records types implementing
 * IEventModule in mModules and those implementing IEventService in mServices. LoadModules, then
 * LoadServices, load those files for execution and create one instance per record. Modules and
 * Services hand out the live lists, which nothing here rebuilds after startup.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using Pridavan.Base.Logging;

namespace Module.Interface
{
    public class ModuleManager
    {
        private static readonly Lazy<ModuleManager> smInstance = new Lazy<ModuleManager>(() => new ModuleManager());

        public static ModuleManager Instance
        {
            get
            {
                return smInstance.Value;
            }
        }

        /// <summary>
        /// Discovery results: the file path plus a reflection-only Type, whose full name is used to
        /// find the executable type.
        /// </summary>
        private List<ModuleAssembly> mModules;
        private List<ModuleAssembly> mServices;

        private List<IEventModule> mActiveModules;
        private List<IEventService> mActiveServices;

        /// <summary>
        /// Live lists of the loaded modules and services; a discovered type that did not cast to
        /// the interface is left out.
        /// </summary>
        public List<IEventModule> Modules
        {
            get
            {
                return mActiveModules;
            }
        }

        public List<IEventService> Services
        {
            get
            {
                return mActiveServices;
            }
        }

        private class ModuleAssembly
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

        private ModuleManager()
        {
            LOG.INFO("Module Manager Starting.");

            mModules                    = new List<ModuleAssembly>();
            mServices                   = new List<ModuleAssembly>();

            mActiveModules              = new List<IEventModule>();
            mActiveServices             = new List<IEventService>();

            SearchForModuleAssemblies();
			LoadModules();
			// A type implementing both interfaces has a record in each list, so each of these two
			// calls creates its own instance of it.
			LoadServices();
        }

        #region Internal Functions

        private void LoadModules()
        {
            // Each type is loaded and constructed separately; failures are logged and skipped so
            // other modules still load, and a type that fails the cast is left out.
            mModules.ForEach(provider =>
			{
				try
				{
					// A reflection-only type cannot be instantiated, so the file is loaded by path
					// and the type fetched again by its full name.
					var assembly = Assembly.LoadFile(provider.Dll);
					var type = assembly.GetType(provider.Type.FullName);
					// Requires a parameterless constructor; a failure here, like a load failure,
					// goes to the catch.
					var instance = Activator.CreateInstance(type);
					var module = instance as IEventModule;

					if (module != null)
						mActiveModules.Add(module);
				}
				catch (Exception ex)
				{
					LOG.WARN("Cannot load module " + provider.Dll, ex);
				}
			});
        }

        private void LoadServices()
        {
            // Same steps as LoadModules, keeping the instances that cast to IEventService.
            mServices.ForEach(provider =>
			{
				try
				{
					var assembly = Assembly.LoadFile(provider.Dll);
					var type = assembly.GetType(provider.Type.FullName);
					var instance = Activator.CreateInstance(type);
					var service = instance as IEventService;

					if (service != null)
						mActiveServices.Add(service);
				}
				catch (Exception ex)
				{
					LOG.WARN("Cannot load service " + provider.Dll, ex);
				}
			});
        }

        #endregion

        #region Discovery Functions

        private void SearchForModuleAssemblies()
        {
            mModules.Clear();

            var assembly = Assembly.GetEntryAssembly();
            var location = new Uri(assembly.CodeBase).LocalPath;
            location = Path.GetDirectoryName(location);

            // Reflection-only loading does not resolve references by itself; the handler supplies
            // them while GetTypes reads each file.
            AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += CurrentDomain_ReflectionOnlyAssemblyResolve;

            var files = new List<string>(Directory.GetFiles(location, "*.dll"));
            files.ForEach(name =>
            {
                // A file that cannot be loaded or read is skipped silently.
                try
                {
                    var asm = Assembly.ReflectionOnlyLoadFrom(name);
                    var types = new List<Type>(asm.GetTypes());

                    types.ForEach(type =>
                    {
                        // An interface matches when its full name contains the filter string.
                        // "Module.Interface.IEventModule" matches itself, and so does any longer
                        // name that begins with it.
                        var moduleInterfaces = type.FindInterfaces((t, c) => {
                            return t.ToString().Contains(c.ToString());
                        }, "Module.Interface.IEventModule");

                        if (moduleInterfaces != null && moduleInterfaces.Length > 0)
                        {
                            mModules.Add(new ModuleAssembly()
                            {
                                Dll = name,
                                Type = type,
                            });
                        }

                        // This check runs independently of the module check, so one type can land
                        // in both lists.
                        var serviceInterfaces = type.FindInterfaces((t, c) => {
                            return t.ToString().Contains(c.ToString());
                        }, "Module.Interface.IEventService");

                        if (serviceInterfaces != null && serviceInterfaces.Length > 0)
                        {
                            mServices.Add(new ModuleAssembly()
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
                // Resolves a referenced assembly by its display name; on failure it logs the name
                // and throws instead of returning null.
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

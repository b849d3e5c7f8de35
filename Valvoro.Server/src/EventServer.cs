/*
 * Routes messages between two kinds of plugins taken from ModuleManager. Events raised by modules
 * go to the services registered for that event name, and actions raised by services go to the
 * modules registered for that action name. The constructor checks both addresses, then initialises
 * the modules and records their action names, then subscribes and initialises the services.
 * Service event registrations are rebuilt whenever a service reports a state change, under the
 * same SyncRoot lock that guards event dispatch. Dispose shuts down the modules, then the
 * services.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Module.Interface;
using Pridavan.Base.Logging;
using Pridavan.Base.Core;
using System.Text.RegularExpressions;

namespace Valvoro.Server
{
    public class EventServer : BaseDisposable
    {
        const int IvProgId = 30;

        IList<IEventModule> m_modules;
        IList<IEventService> m_services;
        /// <summary>
        /// Maps an action name to the modules that listed it in GetActions. It is filled only in
        /// the constructor.
        /// </summary>
        Dictionary<string, List<IEventModule>> m_regActions;
        /// <summary>
        /// Maps an event name to the services whose latest GetEvents call listed it. A key is
        /// dropped rather than left with an empty list.
        /// </summary>
        Dictionary<string, List<IEventService>> m_regEvents;
        string m_alarmServerAddress;
        string m_localServerAddress;
        
        /// <summary>
        /// Initializes a new instance of the <see cref="EventServer"/> class.
        /// </summary>
        /// <param name="localServerAddress">The local server address.</param>
        /// <param name="alarmServerAddress">The alarm server address.</param>
        /// <param name="configDirectory">The config directory.</param>
        public EventServer(string localServerAddress, string alarmServerAddress, string configDirectory)
        {
            m_alarmServerAddress = alarmServerAddress;
            m_localServerAddress = localServerAddress;

            string validationExpr = @"^\s*(?:(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.){3}(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\s*$";
            if (Regex.Matches(m_alarmServerAddress, validationExpr).Count == 0)
                throw new ArgumentException("m_alarmServerAddress incorrect format: " + m_alarmServerAddress);
            if (Regex.Matches(m_localServerAddress, validationExpr).Count == 0)
                throw new ArgumentException("m_localServerAddress address incorrect format: " + m_localServerAddress);
            
            // Plugin infrastructure config
            Dictionary<string, object> config = new Dictionary<string, object>();
            // The one dictionary instance is passed to every module and service Initialise call.
            config.Add("ConfigDirectory", configDirectory); // Path to root configuration directory
            
            // Initialise Modules
            m_regActions = new Dictionary<string, List<IEventModule>>();
            // Services are added to it only when they raise OnStateChanged, which they may do
            // while they initialise, so they are subscribed before Initialise.
            m_regEvents = new Dictionary<string, List<IEventService>>();
            // This same list is later used to find the modules started before a failure and to
            // shut modules down in Dispose.
            m_modules = ModuleManager.Instance.Modules;
            foreach (IEventModule module in m_modules)
            {
                LOG.DEBUG("Initialising Module : {0}", module.Identifier);
                LOG.DEBUG("Module Name : {0}, Desc : {1}", module.Name, module.Description);
                try
                {
                    // Initialise runs before the event is wired and actions are registered. A
                    // module that throws is never subscribed, the modules before it are shut down,
                    // and the rethrow stops construction, so later modules and all services are not
                    // initialised.
                    module.Initialise(config);
                    module.OnModuleEvent += new Action<IEventModule, ModuleEvent>(module_OnModuleEvent);
                    // A module may share an action name with others. Each module listing it is
                    // appended in list order, which is the order HandleAction is called.
                    foreach (string actionName in module.GetActions())
                    {
                        if (m_regActions.ContainsKey(actionName))
                            m_regActions[actionName].Add(module);
                        else
                        {
                            m_regActions[actionName] = new List<IEventModule>();
                            m_regActions[actionName].Add(module);
                        }
                    }
                }
                catch (Exception e)
                {
                    LOG.ERROR("Error Initialising Module : {0}, {1}, {2}", module.Identifier, module.Name, e.ToString());
                    // The modules started before this one are shut down, since no server is built
                    // that could release them later.
                    foreach (IEventModule started in m_modules.TakeWhile(m => m != module))
                    {
                        try
                        {
                            started.Shutdown();
                        }
                        catch { }
                    }
                    throw e;
                }
            }

            // Initialise Services
            m_services = ModuleManager.Instance.Services;
            foreach (IEventService service in m_services)
            {
                LOG.DEBUG("Initialising Service : {0}", service.Identifier);
                LOG.DEBUG("Service Name : {0}, Desc : {1}", service.Name, service.Description);
                try
                {
                    service.OnModuleAction += new Action<IEventService, ModuleAction>(service_OnModuleAction);
                    service.OnStateChanged += new Action<IEventService>(service_OnStateChanged);
                    // A service that throws here is already subscribed to both events. Services
                    // before it stay initialised when the exception propagates.
                    service.Initialise(config);
                }
                catch (Exception e)
                {
                    LOG.ERROR("Error Initialising Service : {0}, {1}, {2}", service.Identifier, service.Name, e.ToString());
                    throw e;
                }
            }
        }

        /// <summary>
        /// Services the on state changed.
        /// </summary>
        /// <param name="service">The service.</param>
        void service_OnStateChanged(IEventService service)
        {
            using (this.SyncRoot.Enter())
            {
                // cleanup existing
                var existing = m_regEvents.ToList();
                foreach (var pair in existing)
                {
                    var list = pair.Value;
                    // Matching is by Identifier, not by reference, so an entry with the same
                    // Identifier is replaced. For example, if "A" is the only service for "x",
                    // that key is removed; if "B" also handles "x", only "A" is taken out of that
                    // list.
                    var curr = list.FirstOrDefault(s => s.Identifier == service.Identifier);
                    if (curr != null)
               	    {
                        if (pair.Value.Count == 1)
               		 	    m_regEvents.Remove(pair.Key);
                        else
                            pair.Value.Remove(curr);
               	    }
                }

                // register new
                foreach (string eventName in service.GetEvents())
                {
                    if (m_regEvents.ContainsKey(eventName))
                        m_regEvents[eventName].Add(service);
                    else
                    {
                        m_regEvents[eventName] = new List<IEventService>();
                        m_regEvents[eventName].Add(service);
                    }
                }
            }
        }

        /// <summary>
        /// Handles module event.
        /// </summary>
        /// <param name="module">The module.</param>
        /// <param name="evnt">The evnt.</param>
        void module_OnModuleEvent(IEventModule module, ModuleEvent evnt)
        {
            // Holding SyncRoot keeps service_OnStateChanged from changing a registration list
            // while it is being enumerated.
            using (this.SyncRoot.Enter())
            {
                if (m_regEvents.ContainsKey(evnt.Event))
                {
                    foreach (IEventService service in m_regEvents[evnt.Event])
                    {
                        try
                        {
                            // Each service is called in turn. An exception is logged, and the
                            // remaining services still receive the event.
                            service.HandleEvent(evnt);
                        }
                        catch (Exception e)
                        {
                            LOG.WARN("Exception handling event!", e);
                        }
                    }
                }
            }
        }

        void service_OnModuleAction(IEventService service, ModuleAction action)
        {
            // No lock is taken because m_regActions is only written in the constructor, before any
            // service is subscribed. A name with no registered module is silently dropped.
            if (m_regActions.ContainsKey(action.Action))
            {
                foreach (IEventModule module in m_regActions[action.Action])
                {
                    try
                    {
                        // As with events, one failing module does not stop delivery to the others
                        // registered for this action.
                        module.HandleAction(action);
                    }
                    catch (Exception e)
                    {
                        LOG.WARN("Exception handling action!", e);
                    }
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Shutdown Modules
            foreach (IEventModule module in m_modules)
            {
                LOG.DEBUG("Shutting Down Module : {0}", module.Name);
                try
                {
                    // Shutdown runs before the handler is removed. If it throws, the catch also
                    // skips the removal.
                    module.Shutdown();
                    module.OnModuleEvent -= new Action<IEventModule, ModuleEvent>(module_OnModuleEvent);
                }
                catch { }
            }

            // Shutdown Services
            foreach (IEventService service in m_services)
            {
                LOG.DEBUG("Shutting Down Service : {0}", service.Name);
                try
                {
                    service.Shutdown();
                    service.OnModuleAction -= new Action<IEventService, ModuleAction>(service_OnModuleAction);
                }
                catch { }
            }
        }
    }
}

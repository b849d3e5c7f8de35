/*
 * Contract for a plugin service, in the opposite direction to a module: it takes ModuleEvent
 * values through HandleEvent, raises ModuleAction requests and signals OnStateChanged.
 */
using System;
using System.Collections.Generic;

namespace Module.Interface
{
    /// <summary>
    /// Interface that all plugin services must implement
    /// </summary>
    public interface IEventService
    {
        event Action<IEventService, ModuleAction> OnModuleAction;
        event Action<IEventService> OnStateChanged;

        bool HandleEvent(ModuleEvent evt);

        string Identifier { get; }
        string Name { get; }
        string Description { get; }

        void Initialise(Dictionary<string, object> settings);
        void Shutdown();
        List<string> GetActions();
        List<string> GetEvents();
    }
}

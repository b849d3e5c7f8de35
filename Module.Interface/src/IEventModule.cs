/*
 * Contract for a plugin module: it is created with a parameterless constructor, reports
 * ModuleEvent values through OnModuleEvent and takes ModuleAction requests through HandleAction.
 */
using System;
using System.Collections.Generic;

namespace Module.Interface
{
    /// <summary>
    /// Interface that all plugin modules must implement
    /// </summary>
    public interface IEventModule
    {
        event Action<IEventModule, ModuleEvent> OnModuleEvent;

        string Identifier { get; }
        string Name { get; }
        string Description { get; }

        void                Initialise(Dictionary<string, object> settings);
        void                Shutdown();
        List<string>        GetActions();
        List<string>        GetEvents();
        bool                HandleAction(ModuleAction action);
    }
}

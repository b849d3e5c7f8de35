/*
 * Data carried by OnModuleEvent into HandleEvent: an event name, its time and text.
 */
using System;

namespace Module.Interface
{
    public class ModuleEvent
    {
        public string Event
        {
            get;
            set;
        }

        public DateTime Timestamp
        {
            get;
            set;
        }

        public string Description
        {
            get;
            set;
        }
    }
}

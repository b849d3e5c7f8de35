/*
 * Data carried by OnModuleAction into HandleAction: an action name, a flag and text.
 */
namespace Module.Interface
{
    public class ModuleAction
    {
        public string Action
        {
            get;
            set;
        }

        public bool State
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

namespace Module.Interface
{
    /// <summary>
    /// Interface that all configurators must implement.
    /// </summary>
    public interface IEventConfig
    {
        /// <summary>
        /// Path of the XML file this configurator loads and saves through ModuleConfig.
        /// </summary>
        string ConfigFile { get; }
    }
}

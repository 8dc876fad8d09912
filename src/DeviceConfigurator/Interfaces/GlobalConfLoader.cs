using DeviceConfigurator.Impl;

namespace DeviceConfigurator.Interfaces
{
    /// <summary>
    /// The one configuration loader the program shares.
    /// </summary>
    public class GlobalConfLoader
    {
        private static IConfLoader _instance;

        /// <summary>
        /// Created on first access, from the configuration file of the working directory.
        /// </summary>
        public static IConfLoader Instance
        {
            get { return _instance ?? (_instance = new ConfLoader()); }
        }
    }
}

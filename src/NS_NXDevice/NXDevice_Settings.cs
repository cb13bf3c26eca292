using System.Configuration;

namespace NS_NXDevice
{
    /// <summary>
    /// Settings read from the program's config file (appSettings).
    /// </summary>
    public static class NXDevice_Settings
    {
        /// <summary>
        /// The listeners bind the first host address that contains this text.
        /// </summary>
        public static string ListenerHostAddress
        {
            get { return ConfigurationManager.AppSettings["ListenerHostAddress"] ?? "192.168"; }
        }
    }
}

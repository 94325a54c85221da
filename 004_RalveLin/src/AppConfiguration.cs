/*
 * Defines an optional adapterSection configuration section with two boolean attributes, pcan and
 * vector; each reads as true whenever the attribute is absent.
 */
using System.Configuration;

namespace RalveLin
{
    public class AppConfiguration
    {
        /// <summary>
        /// Key used to look up the AdapterSection in the configuration.
        /// </summary>
        public static readonly string AdapterSection = "adapterSection";
    }

    public sealed class AdapterSection : ConfigurationSection
    {
        [ConfigurationProperty("pcan", IsRequired = false, DefaultValue = true)]
        public bool IsPCANEnabled
        {
            get { return (bool)base["pcan"]; }
            set { base["pcan"] = value; }
        }

        [ConfigurationProperty("vector", IsRequired = false, DefaultValue = true)]
        public bool IsVectorEnabled
        {
            get { return (bool)base["vector"]; }
            set { base["vector"] = value; }
        }
    }
}

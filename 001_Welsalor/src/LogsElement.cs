using System.Configuration;
using System.Net.Configuration;

namespace Welsalor
{
    /// <summary>
    /// Settings for the "logs" child element of the section; the mailer code shown here never reads
    /// them.
    /// </summary>
    public class LogsElement : ConfigurationElement
    {
        [ConfigurationProperty("enabled", IsRequired = true, DefaultValue = "true")]
        public bool Enabled
        {
            get { return (bool)this["enabled"]; }
            set { this["enabled"] = value; }
        }

        /// <summary>
        /// Holds the name of a connection string entry, not the connection string itself.
        /// </summary>
        [ConfigurationProperty("connectionstringname", IsRequired = true, DefaultValue = "")]
        public string ConnectionStringName
        {
            get { return (string)this["connectionstringname"]; }
            set { this["connectionstringname"] = value; }
        }

        [ConfigurationProperty("table", IsRequired = true, DefaultValue = "")]
        public string Table
        {
            get { return (string)this["table"]; }
            set { this["table"] = value; }
        }

        /// <summary>
        /// Kept as a string, so its format is not checked when the configuration loads.
        /// </summary>
        [ConfigurationProperty("expirace", IsRequired = true, DefaultValue = "")]
        public string Expirace
        {
            get { return (string)this["expirace"]; }
            set { this["expirace"] = value; }
        }
    }
}

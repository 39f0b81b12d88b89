using System.Configuration;

namespace Welsalor
{
    // https://docs.microsoft.com/cs-cz/dotnet/framework/configure-apps/file-schema/networking/smtp-element-network-settings
    public class WelsalorSimpleMailer : ConfigurationSection
    {
        /// <summary>Gets or sets the <see cref="AutentizaceElement"/> object.</summary>
        /// <returns>
        /// The <see cref="AutentizaceElement"/> object.
        /// </returns>
        [ConfigurationProperty("autentizace")]
        public AutentizaceElement Autentizace
        {
            get { return (AutentizaceElement)this["autentizace"]; }
            set { this["autentizace"] = value; }
        }

        /// <summary>Gets or sets the <see cref="LogsElement"/> object.</summary>
        /// <returns>
        /// The <see cref="LogsElement"/> object.
        /// </returns>
        [ConfigurationProperty("logs")]
        public LogsElement Logs
        {
            get { return (LogsElement)this["logs"]; }
            set { this["logs"] = value; }
        }
    }
}

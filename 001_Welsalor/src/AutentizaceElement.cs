using System.Configuration;

namespace Welsalor
{
    /// <summary>
    /// Credentials for the SMTP login that applies to every mailer using this section; Send applies
    /// them before its own per-instance login, so a set ServerLogin and ServerPassword pair wins.
    /// </summary>
    public class AutentizaceElement : ConfigurationElement
    {
        /// <summary>
        /// Because the default is true, a declared element without this attribute turns the section
        /// credentials on.
        /// </summary>
        [ConfigurationProperty("enabled", IsRequired = true, DefaultValue = "true")]
        public bool Enabled
        {
            get { return (bool)this["enabled"]; }
            set { this["enabled"] = value; }
        }

        [ConfigurationProperty("username", IsRequired = true, DefaultValue = "")]
        public string UserName
        {
            get { return (string)this["username"]; }
            set { this["username"] = value; }
        }

        [ConfigurationProperty("password", IsRequired = true, DefaultValue = "")]
        public string Password
        {
            get { return (string)this["password"]; }
            set { this["password"] = value; }
        }
    }
}

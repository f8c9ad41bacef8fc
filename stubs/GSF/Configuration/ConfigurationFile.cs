// Stand-in for GSF.Configuration.ConfigurationFile: reads the categorized settings of a .config file,
// kept as <configuration><categorizedSettings><CATEGORY><add name="" value="" description="" encrypted="false" />.
using System;
using System.Configuration;
using System.Xml.Linq;

namespace GSF.Configuration
{
    public class ConfigurationFile
    {
        private static ConfigurationFile s_current;
        private readonly string m_filePath;
        private System.Configuration.Configuration m_configuration;

        private ConfigurationFile(string filePath)
        {
            m_filePath = filePath;
            Settings = new CategorizedSettingsSection(XDocument.Load(filePath).Root?.Element("categorizedSettings"));
        }

        /// <summary>
        /// The running program's own .config file.
        /// </summary>
        public static ConfigurationFile Current => s_current ??= new(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);

        public System.Configuration.Configuration Configuration => m_configuration ??= ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = m_filePath }, ConfigurationUserLevel.None);

        public CategorizedSettingsSection Settings { get; }

        public static ConfigurationFile Open(string configFileName) => new(configFileName);
    }
}

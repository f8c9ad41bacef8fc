// Stand-in for GSF.Configuration.CategorizedSettingsElementCollection: the settings of one category.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace GSF.Configuration
{
    public enum SettingScope
    {
        User,
        Application
    }

    public class CategorizedSettingsElement
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }

    public class CategorizedSettingsElementCollection
    {
        private readonly List<CategorizedSettingsElement> m_settings;

        internal CategorizedSettingsElementCollection(XElement category)
        {
            m_settings = category?.Elements("add").Select(setting => new CategorizedSettingsElement { Name = (string)setting.Attribute("name"), Value = (string)setting.Attribute("value") ?? string.Empty }).ToList() ?? new List<CategorizedSettingsElement>();
        }

        /// <summary>
        /// The named setting, or null when it is absent.
        /// </summary>
        public CategorizedSettingsElement this[string name] => m_settings.FirstOrDefault(setting => string.Equals(setting.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Adds the setting with its default value only when it is absent.
        /// </summary>
        public void Add(string name, object value, string description, bool encrypted, SettingScope scope)
        {
            if (this[name] is null)
                m_settings.Add(new CategorizedSettingsElement { Name = name, Value = Convert.ToString(value, CultureInfo.InvariantCulture) });
        }
    }
}

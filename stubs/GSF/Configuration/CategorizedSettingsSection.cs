// Stand-in for GSF.Configuration.CategorizedSettingsSection: the categories of a categorizedSettings section.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace GSF.Configuration
{
    /// <summary>
    /// Finds categories among the section element's children, ignoring case, and caches each so
    /// added settings stay in memory.
    /// </summary>
    public class CategorizedSettingsSection
    {
        private readonly XElement m_section;
        private readonly Dictionary<string, CategorizedSettingsElementCollection> m_categories = new(StringComparer.OrdinalIgnoreCase);

        internal CategorizedSettingsSection(XElement section)
        {
            m_section = section;
        }

        /// <summary>
        /// The named category; an absent one is empty.
        /// </summary>
        public CategorizedSettingsElementCollection this[string name]
        {
            get
            {
                if (!m_categories.TryGetValue(name, out CategorizedSettingsElementCollection category))
                    m_categories[name] = category = new CategorizedSettingsElementCollection(m_section?.Elements().FirstOrDefault(element => string.Equals(element.Name.LocalName, name, StringComparison.OrdinalIgnoreCase)));

                return category;
            }
        }
    }
}

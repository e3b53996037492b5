/*
 * Turns a tree of preference groups into XML elements and back. CreateElement writes this group's
 * Name, then one Preference element per preference, then calls itself for each sub-group.
 * LoadElement empties both dictionaries and rebuilds them from the child elements, calling itself
 * for each nested Group element. Both methods use the same element and attribute names, so the
 * layout one writes is the layout the other reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;

namespace LorneRen.OemFrameworkNET
{
    /// <summary>
    /// A named group of preferences and sub-groups, written as a Group element holding its Group
    /// and Preference elements. A byte array preference carries Type="Binary" and base64 text.
    /// </summary>
    [DebuggerDisplay("{Name}")]
    public class OemPreferencesGroup
    {
        private const String GroupElementName = "Group";
        private const String PreferenceElementName = "Preference";
        private const String NameAttributeName = "Name";
        private const String TypeAttributeName = "Type";
        private const String BinaryTypeName = "Binary";

        /// <summary>
        /// Keyed by the Name attribute that LoadElement reads; the same Name is stored in each
        /// value.
        /// </summary>
        private readonly Dictionary<String, OemPreferencesGroup> m_groups = new Dictionary<String, OemPreferencesGroup>();
        private readonly Dictionary<String, OemPreference> m_preferences = new Dictionary<String, OemPreference>();

        public String Name { get; set; }

        public Dictionary<String, OemPreferencesGroup> Groups
        {
            get { return m_groups; }
        }

        public Dictionary<String, OemPreference> Preferences
        {
            get { return m_preferences; }
        }

        public XmlElement CreateElement(XmlDocument xmlDoc)
        {
            XmlElement element = xmlDoc.CreateElement(GroupElementName);
            element.SetAttribute(NameAttributeName, Name);

            foreach (OemPreference preference in m_preferences.Values)
            {
                XmlElement preferenceElement = xmlDoc.CreateElement(PreferenceElementName);
                preferenceElement.SetAttribute(NameAttributeName, preference.Name);

                // Any preference that is not byte[] is cast to OemPreference<String> below; any
                // other value type makes that cast throw InvalidCastException.
                var binary = preference as OemPreference<byte[]>;
                if (binary != null)
                {
                    preferenceElement.SetAttribute(TypeAttributeName, BinaryTypeName);
                    preferenceElement.InnerText = Convert.ToBase64String(binary.Value);
                }
                else
                {
                    preferenceElement.InnerText = ((OemPreference<String>)preference).Value;
                }
                element.AppendChild(preferenceElement);
            }

            // Sub-groups are appended after all preferences, so the preferences come first among
            // each Group element's children.
            foreach (OemPreferencesGroup group in m_groups.Values)
            {
                element.AppendChild(group.CreateElement(xmlDoc));
            }

            return element;
        }

        public void LoadElement(XmlElement element)
        {
            Name = element.GetAttribute(NameAttributeName);
            // Clearing first makes a load replace earlier content instead of merging into it.
            m_groups.Clear();
            m_preferences.Clear();

            foreach (XmlNode node in element.ChildNodes)
            {
                var child = node as XmlElement;
                // Text, whitespace and comment nodes are skipped.
                if (child == null)
                {
                    continue;
                }

                String name = child.GetAttribute(NameAttributeName);
                if (child.Name == GroupElementName)
                {
                    var group = new OemPreferencesGroup();
                    group.LoadElement(child);
                    // Assigning through the indexer means a later element with a duplicate name
                    // replaces the earlier one.
                    m_groups[name] = group;
                }
                else if (child.Name == PreferenceElementName)
                {
                    // Only an exact, case-sensitive "Binary" is decoded as base64, where malformed
                    // text throws FormatException; any other Type, or none, loads the text as a
                    // string.
                    m_preferences[name] = child.GetAttribute(TypeAttributeName) == BinaryTypeName
                        ? (OemPreference)new OemPreference<byte[]>(name, Convert.FromBase64String(child.InnerText))
                        : new OemPreference<String>(name, child.InnerText);
                }
            }
        }
    }
}

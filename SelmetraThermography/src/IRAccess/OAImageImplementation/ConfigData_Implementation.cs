using System;
using System.Collections.Generic;
using System.Xml;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// Named presentation settings of a marker (its colour …), kept in the marker's
    /// presentationSettingsXML as &lt;ConfigData&gt;&lt;ConfigItem Name="…"&gt;value&lt;/ConfigItem&gt;…&lt;/ConfigData&gt;.
    /// </summary>
    public class ConfigData_Implementation : IConfigDataContainer
    {
        private const string _rootElementName = "ConfigData";
        private const string _itemElementName = "ConfigItem";
        private const string _nameAttributeName = "Name";

        private List<KeyValuePair<string, string>> _items = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Reads the items of a serialized state; a null, empty or unreadable state gives an empty
        /// container.
        /// </summary>
        public static ConfigData_Implementation New(string serializedState)
        {
            ConfigData_Implementation ret = new ConfigData_Implementation();
            if (!String.IsNullOrEmpty(serializedState))
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.LoadXml(serializedState);
                    foreach (XmlNode node in doc.SelectNodes("/" + _rootElementName + "/" + _itemElementName))
                    {
                        XmlAttribute name = node.Attributes[_nameAttributeName];
                        if (name != null)
                        {
                            ret._items.Add(new KeyValuePair<string, string>(name.Value, node.InnerText));
                        }
                    }
                }
                catch (XmlException)
                {
                    ret._items.Clear();
                }
            }
            return ret;
        }

        /// <summary>
        /// Sets the item of that name (adding it when new); itemIndex receives its place in the
        /// container.
        /// </summary>
        public void AddConfigItem(string name, string value, ref int itemIndex)
        {
            itemIndex = _items.FindIndex(item => item.Key == name);
            if (itemIndex < 0)
            {
                itemIndex = _items.Count;
                _items.Add(new KeyValuePair<string, string>(name, value));
            }
            else
            {
                _items[itemIndex] = new KeyValuePair<string, string>(name, value);
            }
        }

        /// <summary>
        /// The items as the XML text that New reads back.
        /// </summary>
        public string GetSerializedState()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement(_rootElementName);
            doc.AppendChild(root);
            foreach (KeyValuePair<string, string> item in _items)
            {
                XmlElement element = doc.CreateElement(_itemElementName);
                element.SetAttribute(_nameAttributeName, item.Key);
                element.InnerText = item.Value ?? string.Empty;
                root.AppendChild(element);
            }
            return doc.OuterXml;
        }
    }
}

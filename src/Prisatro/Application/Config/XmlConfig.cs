/*
 * Reads and edits an app.config-style XmlDocument through keys of the form group/section/name. For
 * each key, the section declared under configuration/configSections/sectionGroup decides where the
 * value is stored. A ClientSettingsSection keeps it in a setting element's value child, and a
 * NameValueSectionHandler keeps it in an add element's value attribute. Load has to run first: the
 * constructor creates an empty document, so any valid key is reported missing until then. Set and
 * ReplaceInnerXml change only the in-memory document.
 */
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Text.RegularExpressions;

namespace Prisatro.Application.Config
{
    public class XmlConfig : IConfig
    {
        #region Internals

        #region Instance Fields

        /// <summary>
        /// Holds the whole loaded configuration. Load replaces its content, and every other member
        /// queries or edits it by XPath.
        /// </summary>
        private XmlDocument configXml;

        #endregion

        #endregion

        #region Constructor / Destructor

        public XmlConfig()
        {
            this.configXml = new XmlDocument();
        }

        #endregion

        #region IConfig Interface

        public string Get(string keyName)
        {
            string[] keyElements;
            XmlNode sectionNode;
            XmlNode valueNode;
            XmlNode addNode;
            XmlNode sectionGroupNode;

            // For example, "app/settings/Timeout" looks up group app, section settings and entry
            // Timeout. Parts after the third are ignored here, while Set demands exactly three.
            keyElements = keyName.Split('/');
            if (keyElements.Length < 3)
            {
                throw new ArgumentException("Key (" + keyName + ") not valid");
            }
            // The declaration is looked up first; without it, no value is searched for, even if a
            // matching element exists under configuration.
            sectionNode = this.configXml.SelectSingleNode("/configuration/configSections/sectionGroup[@name='" + keyElements[0] + "']/section[@name='" + keyElements[1] + "']");
            if (sectionNode == null)
            {
                throw new KeyNotFoundException("Key (" + keyName + ") not found in configSections");
            }
            // StartsWith matches the type name whatever assembly part follows the comma.
            if (sectionNode.Attributes["type"].Value.StartsWith("System.Configuration.ClientSettingsSection"))
            {
                valueNode = this.configXml.SelectSingleNode("/configuration/" + keyElements[0] + "/" + keyElements[1] + "/setting[@name='" + keyElements[2] + "']/value");
                if (valueNode == null)
                {
                    throw new KeyNotFoundException("Key (" + keyName + ") not found in FileConfig");
                }
                return valueNode.InnerText;
            }
            else if (sectionNode.Attributes["type"].Value.StartsWith("System.Configuration.NameValueSectionHandler"))
            {
                addNode = this.configXml.SelectSingleNode("/configuration/" + keyElements[0] + "/" + keyElements[1] + "/add[@key='" + keyElements[2] + "']");
                if (addNode == null)
                {
                    throw new KeyNotFoundException("Key (" + keyName + ") not found in FileConfig");
                }
                return addNode.Attributes["value"].Value;
            }
            if (keyElements[2] != "*")
            {
                throw new KeyNotFoundException("Key (" + keyName + ") not found in FileConfig");
            }
            sectionGroupNode = this.configXml.SelectSingleNode("/configuration/" + keyElements[0] + "/" + keyElements[1]);
            if (sectionGroupNode == null)
            {
                throw new KeyNotFoundException("Key (" + keyName + ") not found in FileConfig");
            }
            return sectionGroupNode.OuterXml;
        }

        /// <summary>
        /// Returns the section element itself for a two-part key. It first checks that the declared
        /// type, up to the first comma of its type attribute, equals typeName exactly. For example,
        /// for "My.Handler, MyAssembly" typeName must be "My.Handler"; a mismatch raises
        /// XmlException.
        /// </summary>
        public XmlNode GetXml(string typeName, string keyName)
        {
            string[] keyElements;
            XmlNode sectionNode;
            XmlNode sectionGroupNode;
            string[] nameElements;

            keyElements = keyName.Split('/');
            if (keyElements.Length != 2)
            {
                throw new ArgumentException("Key (" + keyName + ") not valid");
            }
            sectionNode = this.configXml.SelectSingleNode("/configuration/configSections/sectionGroup[@name='" + keyElements[0] + "']/section[@name='" + keyElements[1] + "']");
            if (sectionNode == null)
            {
                throw new KeyNotFoundException("Key (" + keyName + ") not found in configSections");
            }
            nameElements = sectionNode.Attributes["type"].Value.Split(',');
            if (typeName != nameElements[0])
            {
                throw new XmlException("Key (" + keyName + ") has wrong Type");
            }
            sectionGroupNode = this.configXml.SelectSingleNode("/configuration/" + keyElements[0] + "/" + keyElements[1]);
            if (sectionGroupNode == null)
            {
                throw new KeyNotFoundException("Key (" + keyName + ") not found in FileConfig");
            }
            return sectionGroupNode;
        }

        /// <summary>
        /// Unlike Get, the section element must already exist; only missing setting or add entries
        /// are created, appended as its last child.
        /// </summary>
        public void Set(string keyName, string value)
        {
            string[] keyElements;
            XmlNode sectionNode;
            XmlNode parentNode;
            XmlNode valueNode;
            XmlAttribute nameAttribute;
            XmlAttribute serializeAttribute;
            XmlNode settingNode;
            XmlNode addNode;
            XmlAttribute keyAttribute;
            XmlAttribute valueAttribute;

            keyElements = keyName.Split('/');
            if (keyElements.Length != 3)
            {
                throw new ArgumentException("Key (" + keyName + ") not valid");
            }
            sectionNode = this.configXml.SelectSingleNode("/configuration/configSections/sectionGroup[@name='" + keyElements[0] + "']/section[@name='" + keyElements[1] + "']");
            if (sectionNode == null)
            {
                throw new KeyNotFoundException("Key (" + keyName + ") not found in configSections");
            }
            parentNode = this.configXml.SelectSingleNode("/configuration/" + keyElements[0] + "/" + keyElements[1]);
            if (parentNode == null)
            {
                throw new KeyNotFoundException("Parent for Key (" + keyName + ") not found");
            }
            if (sectionNode.Attributes["type"].Value.StartsWith("System.Configuration.ClientSettingsSection"))
            {
                valueNode = parentNode.SelectSingleNode("setting[@name='" + keyElements[2] + "']/value");
                if (valueNode == null)
                {
                    // A new setting gets serializeAs="String" and holds its value as the text of a
                    // value child, the same shape Get reads back.
                    settingNode = this.configXml.CreateNode(XmlNodeType.Element, "setting", null);

                    nameAttribute = this.configXml.CreateAttribute("name");
                    nameAttribute.Value = keyElements[2];
                    serializeAttribute = this.configXml.CreateAttribute("serializeAs");
                    serializeAttribute.Value = "String";

                    settingNode.Attributes.Append(nameAttribute);
                    settingNode.Attributes.Append(serializeAttribute);

                    valueNode = this.configXml.CreateElement("value");
                    valueNode.InnerText = value;
                    settingNode.AppendChild(valueNode);
                    parentNode.AppendChild(settingNode);
                    return;
                }
                valueNode.InnerText = value;
            }
            else if (sectionNode.Attributes["type"].Value.StartsWith("System.Configuration.NameValueSectionHandler"))
            {
                // Updates the value attribute of an existing add entry, or appends a new add
                // element carrying key and value attributes.
                addNode = parentNode.SelectSingleNode("add[@key='" + keyElements[2] + "']");
                if (addNode == null)
                {
                    addNode = this.configXml.CreateNode(XmlNodeType.Element, "add", null);

                    keyAttribute = this.configXml.CreateAttribute("key");
                    keyAttribute.Value = keyElements[2];
                    valueAttribute = this.configXml.CreateAttribute("value");
                    valueAttribute.Value = value;

                    addNode.Attributes.Append(keyAttribute);
                    addNode.Attributes.Append(valueAttribute);

                    parentNode.AppendChild(addNode);
                    return;
                }
                addNode.Attributes["value"].Value = value;
            }
            else
            {
                // Other section types cannot be written, not even with the "*" name that Get
                // accepts.
                throw new NotImplementedException("Type not implemented (" + sectionNode.Attributes["type"].Value + ")");
            }
        }

        /// <summary>
        /// Runs the regex over the serialized document and parses the result back, so every node is
        /// rebuilt. The replaced text must still be well-formed XML, or assigning InnerXml throws
        /// XmlException.
        /// </summary>
        public void ReplaceInnerXml(string regex, MatchEvaluator evaluator)
        {
            this.configXml.InnerXml =  Regex.Replace(this.configXml.InnerXml, regex, evaluator);
        }

        public void Load(string configFilename)
        {
            if (configFilename == null)
            {
                throw new ArgumentNullException("configFilename");
            }
            // The file is decoded by the StreamReader as code page 1252.
            using (StreamReader configStream = new StreamReader(configFilename, Encoding.GetEncoding(1252)))
            {
                this.configXml.Load(configStream);
            }
        }

        public void Load(Stream configStream)
        {
            if (configStream == null)
            {
                throw new ArgumentNullException("configStream");
            }
            // Disposing the StreamReader also closes the caller's stream, so the stream cannot be
            // read again after Load.
            using (StreamReader streamReader = new StreamReader(configStream, Encoding.GetEncoding(1252)))
            {
                this.configXml.Load(streamReader);
            }
        }

        #endregion
    }
}

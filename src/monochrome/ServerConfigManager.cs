/*
 * Keeps named server presets, the default server choice and auto-connect lists in the preferences
 * XML document. Presets are server elements under a Servers element of the preferences root. Each
 * has a name attribute stored with XmlConvert.EncodeName and matched after DecodeName. Reads
 * locate the element through OpenServerListNode and WalkServerNode, then a PreferencesIO_Read_XML
 * pass fills a ServerParams that must pass isValid. Changes are saved by passing the whole owning
 * document to PreferencesManager.SetPreferencesXML. Nodes created by OpenServerListNode or
 * CreateServerNode are not saved until such a call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml;

namespace monochrome
{
    class ServerConfigManager
    {
        /// <summary>
        /// Thrown for an empty preset name or a name with no matching server element.
        /// </summary>
        class ConfigNotFound : Exception { public ConfigNotFound() : base("Configuration Entry Not Found") {} public ConfigNotFound(string msg) : base(msg) {} }

        public static LinkedList<string> ServerNames()
        {
            LinkedList<string> ret = new LinkedList<string>();
            // Any failure is only logged; names gathered before it are still returned.
            try  
            {
                foreach (XmlNode server in OpenServerListNode().SelectNodes("server"))
                {
                    // Server elements that lack a name attribute are skipped.
                    XmlAttribute nameItem = server.Attributes.GetNamedItem("name") as XmlAttribute;
                    if (nameItem != null)
                        ret.AddLast(XmlConvert.DecodeName(nameItem.Value));
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
            return ret;
        }

        /// <summary>
        /// Placeholder name that DefaultServer returns when nothing is stored.
        /// </summary>
        public static string DefaultServerStub()
        {
            return "[default]";
        }

        public static string DefaultServer()
        {
            string ret = "";
            try
            {
                XmlNode servers = OpenServerListNode();
                XmlNode defaultServerNode = servers.SelectSingleNode("defaultServer");
                if (defaultServerNode != null)
                {
                    var attrib = defaultServerNode.Attributes.GetNamedItem("value") as XmlAttribute;
                    if (attrib != null)
                        ret = attrib.Value;
                }
            }
            catch
            { }
            // An absent element, an absent attribute, an empty value or any exception all yield
            // the stub.
            if (ret == "")
                ret = DefaultServerStub();
            return ret;
        }

        public static void RemovePresets(LinkedList<string> removedPresets)
        {
            // An empty list does nothing and saves nothing. Names with no matching element are
            // skipped, and the document is saved once after all removals.
            if (removedPresets.Count > 0)
            {
                try
                {
                    XmlNode serverList = OpenServerListNode();
                    foreach (String removedPreset in removedPresets)
                    {
                        XmlNode delme = WalkServerNode(serverList, removedPreset);
                        if (delme != null)
                            serverList.RemoveChild(delme);
                    }
                    PreferencesManager.SetPreferencesXML(serverList.OwnerDocument);
                }
                catch (Exception ex)
                { 
                    Debug.WriteLine(ex.Message);
                    // Rethrown after logging so the caller learns that the removal or save failed.
                    throw;
                }
            }
        }

        public static void SetDefaultServer(string defaultServer)
        {
            XmlNode serverList = OpenServerListNode();
            XmlNode defaultServerNode = serverList.SelectSingleNode("defaultServer");
            if (defaultServerNode == null)
            {
                defaultServerNode = serverList.OwnerDocument.CreateElement("defaultServer");
                serverList.AppendChild(defaultServerNode);
            }
            XmlAttribute attr = defaultServerNode.Attributes.GetNamedItem("value") as XmlAttribute;
            if (attr == null)
            {
                attr = defaultServerNode.OwnerDocument.CreateAttribute("value");
                defaultServerNode.Attributes.Append(attr);
            }
            // Saves only when the value changes. For example, passing "" when no element existed
            // creates the element and an attribute with an empty value but saves nothing.
            if (attr.Value != defaultServer)
            {
                attr.Value = defaultServer;
                PreferencesManager.SetPreferencesXML(serverList.OwnerDocument);
            }
        }

        private static ServerParams GrabServerParams(IPreferencesIO io)
        {
            // Fields with no entry in the node keep their default values, because the reader
            // leaves missing entries unchanged (colours become empty).
            ServerParams ret = default(ServerParams);
            ret.Process(io);
            // Invalid parameters raise ArgumentException, which GrabAutoConnectEntries swallows
            // for each server.
            if (!ret.isValid())
                throw new System.ArgumentException();
            return ret;
        }

        public static XmlNode OpenServerListNode()
        {
            XmlNode root = PreferencesManager.GetPreferencesXMLRoot();
            XmlNode serverListNode = root.SelectSingleNode("Servers");
            // Created in memory when missing; not saved here.
            if (serverListNode == null)
            {
                serverListNode = root.OwnerDocument.CreateElement("Servers");
                root.AppendChild(serverListNode);
            }
            return serverListNode;
        }

        public static XmlNode WalkServerNode(XmlNode serverList, string serverName)
        {
            foreach (XmlNode i in serverList.SelectNodes("server"))
            {
                XmlAttribute item = i.Attributes.GetNamedItem("name") as XmlAttribute;
                // Compares decoded names, so the first of several elements with the same name
                // wins.
                if (item != null && XmlConvert.DecodeName(item.Value) == serverName)
                    return i;
            }
            return null;
        }

        public static XmlNode OpenServerNode(string name)
        {
            XmlNode serverList = OpenServerListNode();
            if (serverList == null)
                return null;
            return WalkServerNode(serverList, name);
        }

        public static XmlNode CreateServerNode(string name)
        {
            XmlNode serverList = OpenServerListNode();
            if (serverList == null)
                return null;
            // Reuses an existing preset of that name, so storing twice under one name updates the
            // preset rather than duplicating it.
            XmlNode ret = WalkServerNode(serverList, name);
            if (ret == null)
            {
                XmlDocument owningDoc = serverList.OwnerDocument;
                ret = owningDoc.CreateElement("server");
                XmlAttribute nameAttr = owningDoc.CreateAttribute("name");
                // WalkServerNode and ServerNames decode this encoded form before they use it.
                nameAttr.Value = XmlConvert.EncodeName(name);
                ret.Attributes.Append(nameAttr);
                serverList.AppendChild(ret);
            }
            return ret;
        }

        // use saved settings (throws if not found or invalid)
        public static ServerParams GrabServerParamsByName(string name)
        {
            // Throws ConfigNotFound for an empty or unknown name, and ArgumentException when the
            // stored fields fail isValid.
            if (name == "")
                throw new ConfigNotFound();
            XmlNode setting = OpenServerNode(name);
            if (setting == null)
                throw new ConfigNotFound();
            return GrabServerParams(new PreferencesIO_Read_XML(setting));
        }

        public static void StoreServerParamsByName(string name, ServerParams value)
        {
            if (name == "")
                throw new ConfigNotFound();
            XmlNode setting = CreateServerNode(name);
            // The writer clears the node first, so fields that are not written, such as null
            // strings, disappear from the stored preset.
            value.Process(new PreferencesIO_Write_XML(setting));
            PreferencesManager.SetPreferencesXML(setting.OwnerDocument);
        }

        /// <summary>
        /// Collects presets that have autoConnect set, in document order. Elements that are
        /// unnamed, invalid or unreadable are skipped without notice.
        /// </summary>
        public static LinkedList<KeyValuePair<string, ServerParams>> GrabAutoConnectEntries()
        {
            LinkedList<KeyValuePair<string, ServerParams>> ret = new LinkedList<KeyValuePair<string, ServerParams>>();
            XmlNode servers = ServerConfigManager.OpenServerListNode();
            foreach (XmlNode i in servers.SelectNodes("server"))
            {
                try
                {
                    XmlAttribute item = i.Attributes.GetNamedItem("name") as XmlAttribute;
                    if (item != null)
                    {
                        ServerParams sp = GrabServerParams(new PreferencesIO_Read_XML(i));
                        if (sp.autoConnect)
                            ret.AddLast(new KeyValuePair<string, ServerParams>(XmlConvert.DecodeName(item.Value), sp));
                    }
                }
                catch
                { }
            }
            return ret;
        }

        private static int autoConnectComparison(KeyValuePair<string, ServerParams> item1, KeyValuePair<string, ServerParams> item2)
        {
            // Orders entries by preset name using the current culture, case-sensitively.
            return string.Compare(item1.Key, item2.Key);
        }

        public static List<KeyValuePair<string, ServerParams>> AutoConnectSorted
        {
            get
            {
                // Rebuilt from the XML on every access, so each caller gets a fresh list.
                List<KeyValuePair<string, ServerParams>> ret = new List<KeyValuePair<string,ServerParams>>(ServerConfigManager.GrabAutoConnectEntries());
                ret.Sort(autoConnectComparison);
                return ret;
            }
        }
    }
}

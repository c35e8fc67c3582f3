/*
 * Stores string key and value pairs as entry child elements with name and value attributes under
 * an XML node. Names go through XmlConvert name encoding on write and decoding on read, so any
 * text can be used as a key. WriteStructField appends without looking for an existing entry,
 * ReadStructFields collects every entry into a dictionary, ReadStructField looks up one name, and
 * WipeStruct removes all entries.
 */
using System.Collections.Generic;
using System.Xml;

namespace monochrome {
    class XmlHelper {
        public static void WriteStructField(XmlNode node, string name, string value) {
            // The new element and attributes are created by the node's owner document, which must
            // be the document the node belongs to.
            XmlDocument doc = node.OwnerDocument;
            XmlElement entry = doc.CreateElement("entry");
            XmlAttribute attr = doc.CreateAttribute("name");
            attr.Value = XmlConvert.EncodeName(name);
            entry.Attributes.Append(attr);
            attr = doc.CreateAttribute("value");
            attr.Value = value;
            entry.Attributes.Append(attr);
            node.AppendChild(entry);
        }

        public static Dictionary<string, string> ReadStructFields(XmlNode node) {
            Dictionary<string, string> output = new Dictionary<string, string>();
            foreach (XmlNode entry in node.ChildNodes) {
                if (entry.Name == "entry") {
                    // Entries missing either attribute are skipped, and a name that appears twice
                    // makes Dictionary.Add throw.
                    if (entry.Attributes?.GetNamedItem("name") is XmlAttribute nameAttr) {
                        if (entry.Attributes?.GetNamedItem("value") is XmlAttribute valueAttr) {
                            output.Add(XmlConvert.DecodeName(nameAttr.Value), valueAttr.Value);
                        }
                    }
                }
            }
            return output;
        }

        public static string ReadStructField(XmlNode node, string name) {
            foreach (XmlNode entry in node.ChildNodes) {
                if (entry.Name == "entry") {
                    // The requested name is encoded the same way as on write so it matches the
                    // stored form; the first matching entry decides, and a match without a value
                    // attribute returns null without searching further.
                    if (entry.Attributes.GetNamedItem("name") is XmlAttribute nameAttr && nameAttr.Value == XmlConvert.EncodeName(name)) {
                        if (entry.Attributes.GetNamedItem("value") is XmlAttribute valueAttr) {
                            return valueAttr.Value;
                        }
                        return null;
                    }
                }
            }
            return null;
        }

        public static void WipeStruct(XmlNode node) {
            // Matches are gathered first because removing children while enumerating the live
            // ChildNodes list could skip nodes.
            LinkedList<XmlNode> nodesToKill = new LinkedList<XmlNode>();
            foreach (XmlNode child in node.ChildNodes) {
                if (child.Name == "entry") {
                    nodesToKill.AddLast(child);
                }
            }
            foreach (XmlNode killme in nodesToKill) {
                node.RemoveChild(killme);
            }
        }
    }
}

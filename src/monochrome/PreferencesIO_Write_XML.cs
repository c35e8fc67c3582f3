/*
 * Writes preferences as fields of one XML node, clearing that node when the writer is constructed
 * so that a write pass replaces the stored fields.
 */
using System.Xml;

namespace monochrome
{
    class PreferencesIO_Write_XML : PreferencesIO_Write
    {
        private XmlNode Node;

        public PreferencesIO_Write_XML(XmlNode node) 
        {
            // remove all entries
            XmlHelper.WipeStruct(node);
            Node = node;
        }

        public override void WriteEntry(string name, string value)
        {
            XmlHelper.WriteStructField(Node, name, value);
        }
    }
}

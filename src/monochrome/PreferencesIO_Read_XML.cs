/*
 * Reads preference entries by name from the fields of one XML node, through
 * XmlHelper.ReadStructField.
 */
using System.Xml;

namespace monochrome
{
    class PreferencesIO_Read_XML : PreferencesIO_Read
    {
        private XmlNode m_node;

        public PreferencesIO_Read_XML(XmlNode node)
        {
            m_node = node;
        }

        public override string ReadEntry(string name)
        {
            return XmlHelper.ReadStructField(m_node, name);
        }
    }
}

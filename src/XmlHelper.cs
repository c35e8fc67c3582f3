using System.Linq;
using System.Xml;

// Helper methods which make it easier to save abstract data structures (structs) to XML.
// Relies on the fact that structs in C# can have members which are of string type.
internal class XmlHelper
{
	// Note: From now on, whenever I use 'member', don't confuse that with the C# language feature. I ment 'member'
	//  as in struct element, which in this document is always a string type. Apologies for the confusion.

	// Create an extra <entry> element under 'node', with the given name and value set appropriatedly.
	public static void WriteStructField (XmlNode node, string name, string value)
	{
		XmlDocument d = node.OwnerDocument;
		XmlElement e = d.CreateElement ("entry");
		XmlAttribute at = d.CreateAttribute ("name");
		// EncodeName escapes characters not allowed in XML names, e.g. a space becomes _x0020_.
		// ReadStructField encodes the same way, so lookups still match.
		at.Value = System.Xml.XmlConvert.EncodeName (name);
		e.Attributes.Append (at);

		at = d.CreateAttribute ("value");
		at.Value = value;
		e.Attributes.Append (at);

		node.AppendChild (e);
	}

	// Take a the name of a struct and return either null or a string.
	public static string ReadStructField (XmlNode node, string name)
	{
		// Only direct <entry> children are searched. If names repeat, the first one wins.
		XmlNode n = node.SelectSingleNode ("child::entry[attribute::name=\"" + System.Xml.XmlConvert.EncodeName(name) + "\"]");
		if (n == null)
			return null;
		
		XmlAttribute at = n.Attributes.GetNamedItem ("value") as XmlAttribute;
		// A missing value attribute gives null, the same as a missing entry.
		if (at == null)
			return null;
		
		return at.Value;
	}

	public static void WipeStruct (XmlNode node)
	{
		// Copy the matches first so removing children doesn't disturb the enumeration.
		foreach (XmlNode n in node.SelectNodes ("entry").Cast<XmlNode> ().ToArray ())
		{
			node.RemoveChild (n);
		}
	}
}

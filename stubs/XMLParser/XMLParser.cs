// Replacement for the small XML parser the launcher uses, built on System.Xml.Linq. A node is a Hashtable: "_name",
// "_text", "@attr" entries, and one XMLNodeList per child tag name; a path walks name>index pairs.
using System.Collections;
using System.Linq;
using System.Xml.Linq;

namespace XMLParser
{
    public class XMLNodeList : ArrayList
    {
        public void Push(object node)
        {
            Add(node);
        }
    }

    public class XMLNode : Hashtable
    {
        // Null where the path is absent.
        object Walk(string path)
        {
            object current = this;
            foreach (string part in path.Split('>'))
            {
                XMLNodeList list = current as XMLNodeList;
                if (list != null)
                {
                    int index = int.Parse(part);
                    current = index < list.Count ? list[index] : null;
                }
                else
                {
                    current = ((Hashtable)current)[part];
                }
                if (current == null)
                {
                    return null;
                }
            }
            return current;
        }

        public XMLNode GetNode(string path)
        {
            return Walk(path) as XMLNode;
        }

        public XMLNodeList GetNodeList(string path)
        {
            return Walk(path) as XMLNodeList;
        }

        public string GetValue(string path)
        {
            return Walk(path) as string;
        }

        public string GetXml()
        {
            return this["_name"] == null ? string.Concat(Children(this)) : ToElement(this).ToString();
        }

        static XElement ToElement(XMLNode node)
        {
            XElement element = new XElement((string)node["_name"], Children(node), node["_text"]);
            foreach (DictionaryEntry entry in node)
            {
                string key = (string)entry.Key;
                if (key.StartsWith("@"))
                {
                    element.SetAttributeValue(key.Substring(1), entry.Value);
                }
            }
            return element;
        }

        static XElement[] Children(XMLNode node)
        {
            return node.Values.OfType<XMLNodeList>().SelectMany(list => list.OfType<XMLNode>()).Select(ToElement).ToArray();
        }
    }

    public static class XMLLoader
    {
        public static XMLNode Parse(string content)
        {
            XMLNode document = new XMLNode();
            Add(document, XDocument.Parse(content).Root);
            return document;
        }

        static void Add(XMLNode parent, XElement element)
        {
            XMLNode node = new XMLNode();
            node["_name"] = element.Name.LocalName;
            node["_text"] = string.Concat(element.Nodes().OfType<XText>().Select(text => text.Value)).Trim();
            foreach (XAttribute attribute in element.Attributes())
            {
                node["@" + attribute.Name.LocalName] = attribute.Value;
            }
            foreach (XElement child in element.Elements())
            {
                Add(node, child);
            }
            XMLNodeList list = parent[node["_name"]] as XMLNodeList;
            if (list == null)
            {
                list = new XMLNodeList();
                parent[node["_name"]] = list;
            }
            list.Push(node);
        }
    }
}

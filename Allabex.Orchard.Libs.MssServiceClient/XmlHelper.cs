/*
 * Converts a nested Dictionary<string, object> into an XmlDocument with one element per key, for
 * the dictionary-based MSS request. The shape of the XML follows the value types, which
 * addDictionaryToXml walks recursively.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Allabex.Orchard.Libs.MssServiceClient
{
    internal class XmlHelper
    {
        static public XmlDocument DictionaryToXmlDocument(Dictionary<String, Object> dict, String rootName = null)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement? root = doc.DocumentElement;
            // The root element takes rootName and has no namespace; all top-level entries are
            // appended under it.
            if (rootName != null)
            {
                XmlElement rootDoc = doc.CreateElement(string.Empty, rootName, string.Empty);
                root = doc.AppendChild(rootDoc) as XmlElement;
            }

            addDictionaryToXml(doc, (root ?? doc.DocumentElement)!, dict);

            return doc;
        }

        private static XmlElement addDictionaryToXml(XmlDocument doc, XmlElement element, Dictionary<String, Object> dict)
        {
            foreach (KeyValuePair<string, object> entry in dict)
            {
                string node_name = entry.Key;
                Object node_value = entry.Value;

                // int and string values become elements with text, for example a key "a" with
                // value 1 gives an element a containing 1. Other scalar types and null match no
                // branch and are dropped without an error.
                if (node_value is int || node_value is String)
                {
                    XmlElement node = doc.CreateElement(string.Empty, node_name, string.Empty);
                    XmlText text = doc.CreateTextNode((node_value.ToString())!);
                    node.AppendChild(text);
                    element.AppendChild(node);
                }
                else if (node_value is List<Dictionary<string, Object>> listNode)
                {
                    // A list repeats the same element name once per item, so two dictionaries
                    // under "additional" give two sibling additional elements.
                    foreach (var internalListNode in listNode)
                    {
                        XmlElement node = doc.CreateElement(string.Empty, node_name, string.Empty);
                        addDictionaryToXml(doc, node, internalListNode);
                        element.AppendChild(node);
                    }
                }
                else if (node_value is Dictionary<string, Object> valuePairs)
                {
                    // A nested dictionary becomes one element whose children come from its own
                    // entries.
                    XmlElement node = doc.CreateElement(string.Empty, node_name, string.Empty);
                    addDictionaryToXml(doc, node, valuePairs);
                    element.AppendChild(node);
                }
            }

            return element;
        }
    }
}

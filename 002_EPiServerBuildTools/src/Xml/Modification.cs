using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace EPiServer.Build.Tools.Xml
{
    /// <summary>
    /// Represent a modification on a configuration file
    /// </summary>
    public class Modification
    {

        private ModificationType _modificationType;
        /// <summary>
        /// The modification type
        /// </summary>
        public ModificationType ModificationType
        {
            get { return _modificationType; }
            set { _modificationType = value; }
        }


        private XmlNodeList _xmlNodes;
        /// <summary>
        /// The nodes to add
        /// </summary>
        public XmlNodeList Nodes
        {
            get { return _xmlNodes; }
            set { _xmlNodes = value; }
        }

        private string _attributeName;
        /// <summary>
        /// The name of the attribute to set
        /// </summary>
        public string AttributeName
        {
            get { return _attributeName; }
            set { _attributeName = value; }
        }

        private string _attributeValue;
        /// <summary>
        /// The attribute value.
        /// </summary>
        public string AttributeValue
        {
            get { return _attributeValue; }
            set { _attributeValue = value; }
        }

        private string _path;
        /// <summary>
        /// The path to select
        /// </summary>
        /// <value>The path.</value>
        public string Path
        {
            get { return _path; }
            set { _path = value; }
        }

        private Dictionary<string, string> _replacementDictionary;
        /// <summary>
        /// Dictionary of values to search and replace in the text/attribute values. The format is {oldstring = newstring}
        /// </summary>
        /// <value>The replacement dictionary.</value>
        protected internal Dictionary<string, string> ReplacementDictionary
        {
            get 
            {
                if (_replacementDictionary == null)
                {
                    _replacementDictionary = new Dictionary<string, string>();
                }

                return _replacementDictionary;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Modification"/> class.
        /// </summary>
        public Modification() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="Modification"/> class.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        public Modification(XmlNode configuration)
        {
            // Get path
            Path = configuration.Attributes["path"].Value;

            // Determine modification type
            ModificationType = ModificationTypeFromElementName(configuration.LocalName);

            // Set nodes
            if (ModificationType == ModificationType.Add)
            {
                // This is the instruction element's full child list, so whitespace and comment
                // children are copied along with elements.
                Nodes = configuration.ChildNodes;
            }

            //Set attributes
            if (ModificationType == ModificationType.ClearAttribute
                || ModificationType == ModificationType.SetAttribute
                || ModificationType == ModificationType.ReplaceAttribute)
            {
                // The "name" attribute is required for these types, and "value" is also required
                // for set.
                AttributeName = configuration.Attributes["name"].Value;
            }

            if (ModificationType == ModificationType.SetAttribute)
            {
                AttributeValue = configuration.Attributes["value"].Value;
            }

            if (ModificationType == ModificationType.ReplaceValue ||
                ModificationType == ModificationType.ReplaceAttribute)
            {
                // The format is "old=new;old2=new2". Each non-empty segment needs an '=' and both
                // sides are trimmed. A repeated key keeps its last value.
                string[] pairs = configuration.Attributes["replace"].Value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                string[] pair;
                foreach (string p in pairs)
                {
                    pair = p.Split(new char[] { '=' });
                    ReplacementDictionary[pair[0].Trim()] = pair[1].Trim();
                }

            }
        }


        /// <summary>
        /// Applies the specified document.
        /// </summary>
        /// <param name="document">The document.</param>
        /// <param name="nsManager">The ns manager.</param>
        public void Apply(XmlDocument document, XmlNamespaceManager nsManager)
        {
            // Namespace prefixes used in Path must be registered in nsManager. A path that matches
            // nothing leaves the document unchanged. The matches are all read before any change, so
            // removing one can't end the selection early.
            XmlNodeList matchingNodes = document.SelectNodes(Path, nsManager);

            foreach (XmlNode node in matchingNodes.Cast<XmlNode>().ToList())
            {
                switch (ModificationType)
                {
                    case ModificationType.Add:
                        // Add child nodes 	
                        foreach (XmlNode n in Nodes)
                        {
                            // The instruction nodes belong to the configuration document, so each
                            // one is deep-imported before appending. Every matching target gets
                            // its own copy, and the configuration nodes stay where they are.
                            node.AppendChild(node.OwnerDocument.ImportNode(n, true));
                        }
                        break;
                    case ModificationType.Remove:
                        // Remove node							
                        node.ParentNode.RemoveChild(node);
                        break;
                    case ModificationType.SetAttribute:
                        //Set attribute
                        XmlAttribute attribute = node.OwnerDocument.CreateAttribute(AttributeName);
                        attribute.Value = AttributeValue;
                        // If the node already has an attribute with this name, Append replaces it,
                        // so "set" also overwrites existing values.
                        node.Attributes.Append(attribute);
                        break;

                    case ModificationType.ClearAttribute:
                        //Clear attribute
                        node.Attributes.RemoveNamedItem(AttributeName);
                        break;
                    case ModificationType.Comment:
                        // The comment text is taken from OuterXml before the node is detached. It
                        // is inserted first, because ParentNode is needed for both calls and keeps
                        // the original position.
                        XmlComment comment = node.OwnerDocument.CreateComment(node.OuterXml);
                        node.ParentNode.InsertBefore(comment, node);
                        node.ParentNode.RemoveChild(node);
                        break;
                    case ModificationType.ReplaceValue:
                        // Replace text within node
                        node.Value = ReplaceString(node.Value);
                        break;
                    case ModificationType.ReplaceAttribute:
                        // Replace values within specified attribute; a node without it is left as it is
                        XmlAttribute a = node.Attributes[AttributeName];
                        if (a != null)
                            a.Value = ReplaceString(a.Value);
                        break;
                }
            }
        }

        /// <summary>
        /// Replaces the string.
        /// </summary>
        /// <param name="value">The text to replace within.</param>
        /// <returns></returns>
        private string ReplaceString(string value)
        {
            // Replacements are chained in the dictionary's enumeration order, each working on the
            // previous result. With {a=b; b=c} and that order, "a" becomes "c".
            foreach (string key in ReplacementDictionary.Keys)
            {
                value = value.Replace(key, ReplacementDictionary[key]);
            }

            return value;
        }

        /// <summary>
        /// Gets the type of the modification element name.
        /// </summary>
        /// <param name="elementName">The local name of the modification element.</param>
        /// <returns></returns>
        private ModificationType ModificationTypeFromElementName(string elementName)
        {
            // Matching uses the local name and is case-sensitive, so "Add" or "replacevalue" are
            // rejected.
            switch (elementName)
            {
                case "add":
                    return ModificationType.Add;
                case "remove":
                    return ModificationType.Remove;
                case "set":
                    return ModificationType.SetAttribute;
                case "clear":
                    return ModificationType.ClearAttribute;
                case "comment":
                    return ModificationType.Comment;
                case "replaceAttribute":
                    return ModificationType.ReplaceAttribute;
                case "replaceValue":
                    return ModificationType.ReplaceValue;
                default:
                    throw new ArgumentException(string.Format("'{0}' is not a valid modification element", elementName));
            }
        }

    }
}

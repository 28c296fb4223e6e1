using System;
using System.Linq;
using System.Xml;

namespace EPiServer.Build.Tools.InstallerXml
{
    /// <summary>
    /// Class to update xml config.
    /// </summary>
    public class XmlUpdate
    {
        private XmlNamespaceManager _nsManager = null;
        private XmlDocument _targetDocument = null;

		public XmlUpdate(XmlDocument targetDocument, XmlNamespaceManager nsManager)
        {
            _nsManager = nsManager;
            _targetDocument = targetDocument; 
        }

        /// <summary>
        /// Apply modifications
        /// </summary>
        /// <param name="modificationDocument"></param>
        /// <returns></returns>
        public bool ApplyModification(XmlDocument modificationDocument)
        {
            XmlNode modificationRoot = modificationDocument.DocumentElement;
    
            // Operations run in document order and stop at the first one that fails, so earlier
            // changes remain in memory but are not saved.
            foreach (XmlNode childNode in modificationRoot.ChildNodes)
            {
                if (childNode.NodeType != XmlNodeType.Element)
                    continue;

				if (!this.DoModification((XmlElement)childNode))
					return false;
            }

			return true;
        }

        private bool AddXmlBlock(XmlElement modificationElement)
        {
            XmlMerge merger = new XmlMerge(_nsManager);
            
			// The block is merged under every node the path selects, not only the first.
			foreach (XmlNode parentNode in GetNodes(modificationElement))
            {
				merger.MergeNodesRecursive(modificationElement.ChildNodes, parentNode);
			}

			return true;
        }

		private bool SetXmlAttribute(XmlElement modificationElement)
        {
			string name = modificationElement.GetAttribute("attributeName");
			string value = modificationElement.GetAttribute("attributeValue");

			// An empty value counts as missing, so an attribute cannot be set to the empty string
			// this way.
			if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(value))
				return false;

            foreach (XmlNode foundNode in GetNodes(modificationElement))
            {
                if (foundNode.NodeType == XmlNodeType.Element)
                {
                    // Attribute does not exist, create it.
                    if (foundNode.Attributes[name] == null)
					{
						var newAttribute = foundNode.OwnerDocument.CreateAttribute(name);
						newAttribute.Value = value;
						foundNode.Attributes.Append(newAttribute);
                    }
                    // Attribute exist, update it.
                    else
                        foundNode.Attributes[name].Value = value;
                }
            }
			return true;
        }

		private bool AddXmlAttribute(XmlElement modificationElement)
		{
			string name = modificationElement.GetAttribute("attributeName");
			string value = modificationElement.GetAttribute("attributeValue");

			if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(value))
				return false;

			foreach (XmlNode foundNode in GetNodes(modificationElement))
			{
				// Existing attributes keep their values; only missing ones are added.
				if (foundNode.NodeType == XmlNodeType.Element && foundNode.Attributes[name] == null)
				{
					// Attribute does not exist, create it.
					var newAttribute = foundNode.OwnerDocument.CreateAttribute(name);
					newAttribute.Value = value;
					foundNode.Attributes.Append(newAttribute);
				}
			}
			return true;
		}

        private bool DeleteXmlNode(XmlElement modificationElement)
        {
            foreach (XmlNode foundNode in GetNodes(modificationElement).Cast<XmlNode>().ToList())
            {
				// Attributes are not children of an element, so they must be removed through their
				// owner element.
				if (foundNode.NodeType == XmlNodeType.Attribute)
				{
					XmlAttribute attribute = (XmlAttribute)foundNode;
					attribute.OwnerElement.RemoveAttributeNode(attribute);
				}
				else
				{
					// Removal is safe during the loop because the selected nodes were all read into
					// a list before the first change.
					foundNode.ParentNode.RemoveChild(foundNode);
				}
            }
			return true;
        }

		/// <summary>
		/// Execute one operation from the update xml target file.
		/// </summary>
		/// <param name="xmlElement">the element is type of operation to perform</param>
		private bool DoModification(XmlElement xmlElement)
		{
			switch (xmlElement.Name)
			{
				case "add":
				case "addBlock":
					return this.AddXmlBlock(xmlElement);
				case "set":
				case "setAttribute":
					return this.SetXmlAttribute(xmlElement);
				case "addAttribute":
					return this.AddXmlAttribute(xmlElement);
				case "remove":
				case "delete":
					return this.DeleteXmlNode(xmlElement);
				default:
					// An unknown operation throws instead of returning false, so it is not
					// reported through the exit code.
					throw new ArgumentException(string.Format("{0} is not a valid update xml operation.", xmlElement.Name));
			}
		}

		/// <summary>
		/// Get a node list from a xml-installer modification element.
		/// </summary>
		/// <param name="modificationElement">the modification element whose path attribute selects the nodes in the target document</param>
		protected XmlNodeList GetNodes(XmlElement modificationElement)
		{
            // Guards the XPath call, which would otherwise fail on an empty expression.
            if (String.IsNullOrEmpty(modificationElement.GetAttribute("path")))
                throw new InvalidOperationException("Missing path attribute " +
                    "This XmlInstallerBase instance has not been created with a valid XPath.");

            return _targetDocument.SelectNodes(modificationElement.GetAttribute("path"), _nsManager);
		}
    }
}

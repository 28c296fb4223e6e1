using System;
using System.Linq;
using System.Xml;
using System.Text;
using System.Collections.Specialized;

namespace EPiServer.Build.Tools.InstallerXml
{
	/// <summary>
	/// Merge methods used when applying xml-installer modifications
	/// </summary>
	internal class XmlMerge
	{
		private const string keyAttributesAttributeName = "__keyAttributes";
		private const string firstChildAttributeName = "__firstChild";

		private XmlNamespaceManager _xmlNsManager;
		private bool _skipExisting = true;

		internal XmlMerge(XmlNamespaceManager xmlNsManager)
		{
			_xmlNsManager = xmlNsManager;
		}

		internal XmlMerge(XmlNamespaceManager xmlNsManager, bool skipExisting)
		{
			_xmlNsManager = xmlNsManager;
			_skipExisting = skipExisting;
		}

		/// <summary>
		/// Merges nodes recursively
		/// </summary>
		/// <param name="nodes">The nodes to merge</param>
		/// <param name="baseOrgNode">The node to merge into</param>
		internal void MergeNodesRecursive(XmlNodeList nodes, XmlNode baseOrgNode)
		{
			foreach (XmlNode node in nodes)
			{
				if (node.NodeType != XmlNodeType.Element)
				{
					continue;
				}

				string prefix = "";
				if (_xmlNsManager != null)
				{
					string baseOrgNodePrefix = _xmlNsManager.LookupPrefix(baseOrgNode.NamespaceURI);
					prefix = (String.IsNullOrEmpty(baseOrgNodePrefix) ? "" : baseOrgNodePrefix + ":");
				}
				// The element name is qualified with the prefix mapped to the parent's namespace,
				// so a default-namespace template still matches; key attributes narrow the match
				// to one sibling.
				XmlNode orgNode = baseOrgNode.SelectSingleNode(prefix + node.Name + AttributeMatchCriteria(node), _xmlNsManager);

				if (orgNode == null)
				{
					// No child node with that name exists, add it
					orgNode = CopyNode(baseOrgNode, node);

					// Stays false when the marker is missing or not a valid boolean, so the node
					// is appended.
					bool addFirst = false;

					// An empty parent has no first child to insert before, so the marker only
					// matters when children already exist.
					if (baseOrgNode.FirstChild != null &&
						node.Attributes[firstChildAttributeName] != null &&
						Boolean.TryParse(node.Attributes[firstChildAttributeName].Value, out addFirst) && addFirst
						)
					{
						baseOrgNode.InsertBefore(orgNode, baseOrgNode.FirstChild);
					}
					else
					{
						baseOrgNode.AppendChild(orgNode);
					}
				}
				else
				{
					// With skipExisting false, a leaf node that already exists is left untouched;
					// nodes with children are still merged.
					if (node.HasChildNodes || _skipExisting)
						MergeNodes(orgNode, node);
				}

				// Recursion runs after the node is found or created, so children always have a
				// parent in the template.
				if (node.HasChildNodes)
					MergeNodesRecursive(node.ChildNodes, orgNode);
			}
		}

		/// <summary>
		/// Copies one node, without its children, except for text nodes and applies it to a new parent node
		/// </summary>
		/// <param name="orgNode">The node to apply the new node to</param>
		/// <param name="node">The node to copy</param>
		internal XmlNode CopyNode(XmlNode orgNode, XmlNode node)
		{
			// The new element takes the parent's namespace, not the change file's, so it lands in
			// the template's namespace.
			XmlNode newNode = orgNode.OwnerDocument.CreateElement(node.Name, orgNode.NamespaceURI);

			// Only a leading text child is copied here; element children are added by the
			// recursive merge.
			if (node.HasChildNodes && node.FirstChild.NodeType == XmlNodeType.Text)
			{
				XmlNode textNode = orgNode.OwnerDocument.CreateTextNode(node.FirstChild.Value);
				newNode.AppendChild(textNode);
			}

			foreach (XmlAttribute attrib in node.Attributes)
			{
				// Marker attributes control matching and placement and are never written to the
				// output.
				if (attrib.Name != keyAttributesAttributeName && attrib.Name != firstChildAttributeName)
				{
					XmlAttribute newAttribute = orgNode.OwnerDocument.CreateAttribute(attrib.Name);
					newAttribute.Value = attrib.Value;
					newNode.Attributes.Append(newAttribute);
				}
			}
			return newNode;
		}

		/// <summary>
		/// Merges 2 nodes, attributes and text nodes
		/// </summary>
		/// <param name="orginalNode">The node to apply the changes to</param>
		/// <param name="mergeNode">The node that contains the changes</param>
		internal void MergeNodes(XmlNode orginalNode, XmlNode mergeNode)
		{
			// Text is added only when the template node is empty, and replaced only when its first
			// child is text; mixed content is left alone.
			if (mergeNode.HasChildNodes && mergeNode.FirstChild.NodeType == XmlNodeType.Text && !orginalNode.HasChildNodes)
			{
				XmlNode textNode = orginalNode.OwnerDocument.CreateTextNode(mergeNode.FirstChild.Value);
				orginalNode.AppendChild(textNode);
			}
			else if (mergeNode.HasChildNodes && mergeNode.FirstChild.NodeType == XmlNodeType.Text && orginalNode.HasChildNodes && orginalNode.FirstChild.NodeType == XmlNodeType.Text)
			{
				orginalNode.FirstChild.Value = mergeNode.FirstChild.Value;
			}

			foreach (XmlAttribute mergeAttrib in mergeNode.Attributes)
			{
				// Skips the marker attributes so they never reach the template.
				if (mergeAttrib.Name == keyAttributesAttributeName || mergeAttrib.Name == firstChildAttributeName)
					continue;

				if (orginalNode.Attributes[mergeAttrib.Name] != null)
				{
					orginalNode.Attributes[mergeAttrib.Name].Value = mergeAttrib.Value;
				}
				else
				{
					XmlAttribute newAttribute = orginalNode.OwnerDocument.CreateAttribute(mergeAttrib.Name);
					newAttribute.Value = mergeAttrib.Value;
					orginalNode.Attributes.Append(newAttribute);
				}
			}
		}

		/// <summary>
		/// Create a XPath addition based on key attributes, which can be set by the source administrator when doing merge using file.
		/// By default, no attributes are key and blindly added when tag is found. If key attributes are defined, uniqueness of tags are determined by key attributes
		/// and those are also applied to xpath.
		///		<update-file:file path="web.config">
		///		    <update-file:merge>
		///		        <configuration>
		///		            <__keyAttributes path="create/new/settings/path" key="Name"/>
		///		            <add name="name" value="value"/>
		///		        </configuration>
		///		    </update-file:merge>
		///		</update-file:file>
		/// </summary>
		/// <param name="node">The node whose key attributes to find and apply</param>
		private string AttributeMatchCriteria(XmlNode node)
		{
			StringBuilder result = new StringBuilder();
			StringCollection keyAttributes = new StringCollection();

			XmlAttribute keyAttributesAttribute = node.Attributes[keyAttributesAttributeName];

			// The value is a comma-separated list of attribute names, for example "name, type"
			// gives the keys name and type.
			if (keyAttributesAttribute != null && !String.IsNullOrEmpty(keyAttributesAttribute.Value))
			{
				string keyAttributeName = node.Attributes[keyAttributesAttributeName].Value;
				foreach (string s in keyAttributeName.Split(','))
				{
					keyAttributes.Add(s.Trim());
				}
			}

			// Key names that the node does not itself carry are ignored, so they add no condition.
			foreach (XmlAttribute att in node.Attributes)
			{
				if (!keyAttributes.Contains(att.Name))
				{
					continue;
				}
				if (result.Length > 0)
				{
					result.Append(" and @");
				}
				else
				{
					result.Append("@");
				}
				// Double quotes in the value switch the predicate to single quotes; a value
				// holding both kinds gives an invalid XPath.
				string quote = att.Value.IndexOf('"') >= 0 ? "'" : "\"";
				result.Append(att.Name);
				result.Append("=");
				result.Append(quote);
				result.Append(att.Value);
				result.Append(quote);
			}
			// For name="a" and type="b" this gives [@name="a" and @type="b"]; with no keys the
			// first element with that name matches.
			if (result.Length > 0)
			{
				result.Insert(0, "[");
				result.Append("]");
			}

			return result.ToString();
		}

		/// <summary>
		/// Gets a path for a node all the way back up to the top.
		/// </summary>
		/// <param name="xmlNode">the node for which to generate a path</param>
		protected string GetPathForNode(XmlNode xmlNode)
		{
			System.Collections.Generic.List<string> prefixes = new System.Collections.Generic.List<string>();
			System.Collections.Generic.List<string> localNames = new System.Collections.Generic.List<string>();

			// Stops at the document node, so the path starts with the document element.
			while (xmlNode.ParentNode != null)
			{
				string prefix = _xmlNsManager.LookupPrefix(xmlNode.NamespaceURI);
				string name = xmlNode.Name;

				prefixes.Add(prefix);
				localNames.Add(name);
				xmlNode = xmlNode.ParentNode;
			}

			StringBuilder sb = new StringBuilder();
			// Names were gathered leaf first, so they are walked backwards to build the path from
			// the root.
			for (int i = prefixes.Count - 1; i >= 0; i--)
			{
				string prefix = (String.IsNullOrEmpty(prefixes[i]) ? "" : prefixes[i] + ":");
				sb.Append("/" + prefix + localNames[i]);
			}
			return sb.ToString();
		}
	}
}

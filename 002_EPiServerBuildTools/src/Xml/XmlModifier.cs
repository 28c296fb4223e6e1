using System;
using System.IO;
using System.Xml;
using EPiServer.Build.Tools.InstallerXml;

namespace EPiServer.Build.Tools.Xml
{
	/// <summary>
	/// Simple console application that can modify a xml template based on a simple
	/// modification xml
	/// </summary>
	public class XmlModifier
	{
		/// <summary>
		/// Console entry point: TEMPLATE MODIFICATION TARGET
		/// </summary>
		/// <param name="args">The template, modification and target file names</param>
		public static int Main(string[] args)
		{
			return Modify(args[0], args[1], args[2]);
		}

		/// <summary>
		/// Applies a modification to a template
		/// </summary>
		/// <param name="templateName">The name of the template xml</param>
		/// <param name="modificationName">The name of the modification xml</param>
		/// <param name="targetName">The where to write the result of the modification</param>
		public static int Modify(string templateName, string modificationName, string targetName)
		{
			// The plain modification format needs no namespace list.
			return Modify(templateName, modificationName, targetName, false, null);
		}

		/// <summary>
		/// Applies a modification to a template
		/// </summary>
		/// <param name="templateName">The name of the template xml</param>
		/// <param name="modificationName">The name of the modification xml</param>
		/// <param name="targetName">The where to write the result of the modification</param>
		/// <param name="isInstallerModification">Indicates whether the modification xml follows the xml-installer format</param>
		/// <param name="namespaceList">A semi-colon-separated list of namespaces</param>
		public static int Modify(string templateName, string modificationName, string targetName, bool isInstallerModification, string namespaceList)
		{
			XmlDocument templateDocument = new XmlDocument();
			try
			{
				templateDocument.Load(templateName);
			}
			catch (XmlException xmlEx)
			{
				// Only XML parse errors are caught here; a missing file or I/O failure propagates
				// to the caller.
				Console.WriteLine("Unable to load template file. Message was: " + xmlEx.Message);
				return 1;
			}

			XmlDocument modificationDocument = new XmlDocument();
			try
			{
				modificationDocument.Load(modificationName);
			}
			catch (XmlException xmlEx)
			{
				Console.WriteLine("Unable to load modification file. Message was: " + xmlEx.Message);
				return 1;
			}

			// Failures return 1 before saving, so a failed installer modification never writes the
			// target.
			if (isInstallerModification == true)
			{
				if (!ApplyInstallerModification(templateDocument, modificationDocument, namespaceList))
				{
					return 1;
				}
			}
			else
			{
				ApplyModification(templateDocument, modificationDocument);
			}

			string targetDirectory = Path.GetDirectoryName(targetName);
			// A bare file name has an empty directory, which is mapped to the current directory so
			// the existence check works.
			if (targetDirectory == String.Empty)
			{
				targetDirectory = ".";
			}
			if (!Directory.Exists(targetDirectory))
			{
				Directory.CreateDirectory(targetDirectory);
			}
			// Overwrites the target file when it already exists.
			templateDocument.Save(targetName);
			return 0;
		}

		/// <summary>
		/// Applies a modification to the template document. 
		/// </summary>
		/// <param name="templateDocument">The template xml document</param>
		/// <param name="modificationDocument">The modification xml document</param>
		private static bool ApplyInstallerModification(XmlDocument templateDocument, XmlDocument modificationDocument, string namespaceList)
		{
			XmlNamespaceManager xmlNsManager = new XmlNamespaceManager(templateDocument.NameTable);

			// Without a list, only the "epi" prefix is mapped for the XPath queries.
			if (namespaceList == null)
			{
				xmlNsManager.AddNamespace("epi", "http://EPiServer.Configuration.EPiServerSection");
			}
			else
			{
				// Entries look like "p=uri;q=uri2"; entries without "=" are skipped, and a URI
				// that itself contains "=" is cut at that point.
				foreach (string ns in namespaceList.Split(new char[] { ';' }))
				{
					string[] parts = ns.Split(new char[] { '=' });
					if (parts.Length < 2)
						continue;
					xmlNsManager.AddNamespace(parts[0].Trim(), parts[1].Trim());
				}
			}

			XmlUpdate updater = new XmlUpdate(templateDocument, xmlNsManager);
			return updater.ApplyModification(modificationDocument);
		}

		/// <summary>
		/// Applies a modification to the template document
		/// </summary>
		/// <param name="templateDocument">The template xml document</param>
		/// <param name="modificationDocument">The modification xml document</param>
		private static void ApplyModification(XmlDocument templateDocument, XmlDocument modificationDocument)
		{
			XmlNode modificationRoot = modificationDocument.DocumentElement;
			XmlNamespaceManager nsmanager = new XmlNamespaceManager(templateDocument.NameTable);

			// XPath has no default namespace, so template elements in one are reached through the
			// "d" prefix.
			XmlAttribute defaultNamespaceAttribute = modificationRoot.Attributes["defaultNamespace"];
			if (defaultNamespaceAttribute != null)
			{
				nsmanager.AddNamespace("d", defaultNamespaceAttribute.Value);
			}

			foreach (XmlNode childNode in modificationRoot.ChildNodes)
			{
				// Ignore comments
				if (childNode.NodeType == XmlNodeType.Comment)
					continue;

				Modification mod = new Modification(childNode);
				mod.Apply(templateDocument, nsmanager);
			}
		}

	}
}

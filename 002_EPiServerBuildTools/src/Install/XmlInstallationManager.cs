using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using EPiServer.Build.Tools.InstallerXml;

namespace EPiServer.Install.Xml
{
	/// <summary>
	/// Updates xml files from xml-installer modification files.
	/// </summary>
	public class XmlInstallationManager
	{
		private InstallationManager _installationManager;

		/// <summary>
		/// Initializes a new instance of the <see cref="XmlInstallationManager"/> class.
		/// </summary>
		/// <param name="installationManager">The installation manager this manager works for</param>
		public XmlInstallationManager(InstallationManager installationManager)
		{
			_installationManager = installationManager;
		}

		/// <summary>
		/// Applies a modification file to a target xml file and saves the target.
		/// </summary>
		/// <param name="targetFile">The xml file to update</param>
		/// <param name="modificationFile">The xml-installer modification file</param>
		/// <param name="namespaces">Namespace prefixes used by the paths, {prefix = uri}, or null</param>
		/// <param name="replaces">Text to replace in the modification file, {oldstring = newstring}, or null</param>
		public void UpdateXml(string targetFile, string modificationFile, Dictionary<string, string> namespaces, Dictionary<string, string> replaces)
		{
			XmlDocument targetDocument = new XmlDocument();
			targetDocument.Load(targetFile);

			string modificationText = File.ReadAllText(modificationFile);
			if (replaces != null)
			{
				foreach (KeyValuePair<string, string> replace in replaces)
				{
					modificationText = modificationText.Replace(replace.Key, replace.Value);
				}
			}
			XmlDocument modificationDocument = new XmlDocument();
			modificationDocument.LoadXml(modificationText);

			XmlNamespaceManager nsManager = new XmlNamespaceManager(targetDocument.NameTable);
			if (namespaces != null)
			{
				foreach (KeyValuePair<string, string> ns in namespaces)
				{
					nsManager.AddNamespace(ns.Key, ns.Value);
				}
			}

			if (!new XmlUpdate(targetDocument, nsManager).ApplyModification(modificationDocument))
			{
				throw new InvalidOperationException(string.Format("The modification '{0}' could not be applied to '{1}'.", modificationFile, targetFile));
			}
			targetDocument.Save(targetFile);
		}
	}
}

// Stand-in for the Team Foundation version control client: maps local paths through the
// workspace mappings in the store file.
using System;
using System.IO;
using System.Xml.Linq;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
	/// <summary>
	/// The version control server of a collection.
	/// </summary>
	public class VersionControlServer
	{
		private string _storeFile;

		internal VersionControlServer(string storeFile)
		{
			_storeFile = storeFile;
		}

		/// <summary>
		/// Gets the server item of a local path, through the longest workspace mapping that holds it.
		/// </summary>
		public Item GetItem(string path)
		{
			char separator = Path.DirectorySeparatorChar;
			string localPath = Path.GetFullPath(path).TrimEnd(separator);
			string mappedLocal = null;
			string mappedServer = null;
			foreach (XElement workspace in XDocument.Load(_storeFile).Root.Elements("workspace"))
			{
				string local = Path.GetFullPath((string)workspace.Attribute("local")).TrimEnd(separator);
				if ((localPath == local || localPath.StartsWith(local + separator)) && (mappedLocal == null || local.Length > mappedLocal.Length))
				{
					mappedLocal = local;
					mappedServer = (string)workspace.Attribute("server");
				}
			}
			if (mappedLocal == null)
				throw new InvalidOperationException("No workspace mapping holds " + path);

			return new Item(mappedServer.TrimEnd('/') + localPath.Substring(mappedLocal.Length).Replace(separator, '/'));
		}
	}

	/// <summary>
	/// An item under version control.
	/// </summary>
	public class Item
	{
		private string _serverItem;

		internal Item(string serverItem)
		{
			_serverItem = serverItem;
		}

		/// <summary>
		/// The server path, $/...
		/// </summary>
		public string ServerItem
		{
			get { return _serverItem; }
		}
	}
}

// Stand-in for the Team Foundation client: a collection URL is a file: URL of the XML file that
// is the server's store.
using System;
using Microsoft.TeamFoundation.Build.Client;
using Microsoft.TeamFoundation.VersionControl.Client;

namespace Microsoft.TeamFoundation.Client
{
	/// <summary>
	/// Connects to team project collections.
	/// </summary>
	public static class TfsTeamProjectCollectionFactory
	{
		/// <summary>
		/// Gets the collection whose store file the file: URL names.
		/// </summary>
		public static TfsConnection GetTeamProjectCollection(Uri uri)
		{
			if (!uri.IsFile)
				throw new ArgumentException("The collection URL must be a file: URL of the store file: " + uri);
			return new TfsConnection(uri.LocalPath);
		}
	}

	/// <summary>
	/// A connection to a team project collection.
	/// </summary>
	public class TfsConnection
	{
		private string _storeFile;

		internal TfsConnection(string storeFile)
		{
			_storeFile = storeFile;
		}

		/// <summary>
		/// Gets the build server (IBuildServer) or the version control server (VersionControlServer).
		/// </summary>
		public T GetService<T>()
		{
			if (typeof(T) == typeof(IBuildServer))
				return (T)(object)new BuildServer(_storeFile);
			if (typeof(T) == typeof(VersionControlServer))
				return (T)(object)new VersionControlServer(_storeFile);
			throw new NotSupportedException("No such service: " + typeof(T).FullName);
		}
	}
}

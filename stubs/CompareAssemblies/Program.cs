// Stand-in for the assembly comparison tool: compares the public and protected signatures of
// two versions of an assembly, read with MetadataLoadContext.
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace CompareAssemblies
{
	/// <summary>
	/// Collects the API differences between two versions of an assembly.
	/// </summary>
	public static class Program
	{
		/// <summary>
		/// Reads both assemblies, each in a context of its own, and compares their signatures.
		/// </summary>
		/// <param name="oldFile">The old version of the assembly</param>
		/// <param name="newFile">The new version of the assembly</param>
		/// <returns>The differences between the two</returns>
		public static DiffSet CollectDiff(FileInfo oldFile, FileInfo newFile)
		{
			return new DiffSet(Load(oldFile), Load(newFile));
		}

		private static Assembly Load(FileInfo file)
		{
			// The file's own folder comes first, so its references resolve beside it; the
			// framework's assemblies serve the rest.
			string[] paths = Directory.GetFiles(file.DirectoryName, "*.dll");
			string[] framework = Directory.GetFiles(RuntimeEnvironment.GetRuntimeDirectory(), "*.dll");
			string[] all = new string[paths.Length + framework.Length + 1];
			all[0] = file.FullName;
			paths.CopyTo(all, 1);
			framework.CopyTo(all, paths.Length + 1);
			MetadataLoadContext context = new MetadataLoadContext(new PathAssemblyResolver(all));
			return context.LoadFromAssemblyPath(file.FullName);
		}
	}
}

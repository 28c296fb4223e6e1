/*
 * Turns InputPath into an absolute path, resolving relative parts against the current directory,
 * and returns it through OutputPath.
 */
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace EPiServer.Build.Tasks
{
	public class CleanPath : Task
	{
		[Required]
		public string InputPath {
			get;set;
		}

		[Output]
		public string OutputPath {
			get;
			set;
		}

		public override bool Execute()
		{
			this.OutputPath = (new DirectoryInfo(InputPath)).FullName;
			return true;
		}
	}
}

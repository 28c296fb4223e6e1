/*
 * Checks that every project file sits directly in one of the folders listed in ProjectItemGroup,
 * which are resolved under RootPath. It logs an error for each project file that does not, and the
 * task fails if any was missing.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;

namespace EPiServer.Build.Tasks
{
	public class ValidateProjectItemGroup : Task
	{
		#region Properties

		[Required]
		public string RootPath { get; set; }

		[Required]
		public ITaskItem[] ProjectItemGroup { get; set; }

		[Required]
		public ITaskItem[] ProjectFiles { get; set; }

		#endregion

		#region Public methods

		public override bool Execute()
		{
			HashSet<string> dirs = new HashSet<string>();

			foreach (ITaskItem folder in ProjectItemGroup)
			{
				// Paths are made full and lower-cased, and lose a trailing separator, so that
				// relative forms and case differences compare equal.
				string dir = new DirectoryInfo(Path.Combine(RootPath, folder.ItemSpec)).FullName.TrimEnd(Path.DirectorySeparatorChar).ToLower();
				dirs.Add(dir);
			}

			bool success = true;

			foreach (ITaskItem projectFile in ProjectFiles)
			{
				// Project file paths resolve against the current directory, not RootPath. The
				// folder is lowercased so it matches the entries in the set.
				string projectDir = Path.GetDirectoryName(new DirectoryInfo(projectFile.ItemSpec).FullName.ToLower());

				if(!dirs.Contains(projectDir))
				{
					Log.LogError("The project file '{0}' is not included in the Project item group.", projectFile.ItemSpec);
					success = false;
				}
			}

			return success;
		}

		#endregion
	}
}

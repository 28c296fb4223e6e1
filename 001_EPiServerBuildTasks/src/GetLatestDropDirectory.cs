/*
 * Finds the newest drop folder of a build type. Execute lists only the immediate subdirectories of
 * BuildTypeDirectory and returns the full path of the one with the latest creation time. It logs
 * an error and fails if the directory is missing or has no subdirectories.
 */
using System;
using System.Linq;
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace EPiServer.Build.Tasks
{
    public class GetLatestDropDirectory : Task
    {

        private String _buildTypeDirectory;

        private String _latestDropDirectory;

        [Required]
        public String BuildTypeDirectory
        {
            get
            {
                return _buildTypeDirectory;
            }
            set
            {
                _buildTypeDirectory = value;
            }
        }

        [Output]
        public String LatestDropDirectory
        {
            get
            {
                return _latestDropDirectory;
            }
            set
            {
                _latestDropDirectory = value;
            }
        }

        public override bool Execute()
        {
            DirectoryInfo sourceRootDirectory = new DirectoryInfo(BuildTypeDirectory);
            if (!sourceRootDirectory.Exists)
            {
                this.Log.LogError("The specified BuildType directory '{0}' does not exist.", this.BuildTypeDirectory);
                return false;
            }

            DirectoryInfo[] dropDirs = sourceRootDirectory.GetDirectories();
            if (!dropDirs.Any())
            {
                this.Log.LogError("The specified BuildType directory '{0}' does not contain any drop directories.", this.BuildTypeDirectory);
                return false;
            }

            // Ordering is by creation time, not by name. OrderBy is stable, so among folders with
            // equal creation times the last one returned by GetDirectories is chosen.
            LatestDropDirectory = dropDirs.OrderBy(dir => dir.CreationTime).Last().FullName;
            return true;
        }
    }
}

/*
 * MSBuild task that resolves Path1 and Path2 to full paths. It outputs, as PathDifference, the
 * characters by which the longer path extends past the shorter one's length, with separators and
 * spaces trimmed from both ends.
 */
namespace EPiServer.Build.Tasks
{
    using System;
    using System.IO;

    using Microsoft.Build.Framework;
    using Microsoft.Build.Utilities;

    public class GetPathDifference : Task
    {
        private string _pathDifference;
        private string _path1;
        private string _path2;

        [Required]
        public string Path1
        {
            get { return _path1; }
            set { _path1 = value; }
        }

        [Required]
        public string Path2
        {
            get { return _path2; }
            set { _path2 = value; }
        }


        [Output]
        public string PathDifference
        {
            get { return _pathDifference; }
        }

        public override bool Execute()
        {
            string shortDirName = Path.GetFullPath(_path1);
            string longDirName = Path.GetFullPath(_path2);

            // Only lengths decide which path is cut, e.g. "C:\a" and "C:\a\b\c" give "\b\c" before
            // trimming, whichever of the two is Path1.
            if (shortDirName.Length < longDirName.Length)
            {
                _pathDifference = longDirName.Substring(shortDirName.Length);
            }
            else if (shortDirName.Length > longDirName.Length)
            {
                _pathDifference = shortDirName.Substring(longDirName.Length);
            }
            else
            {
                _pathDifference = string.Empty;
            }

            // Trimming turns "\b\c" into "b\c"; equal lengths leave an empty string.
            _pathDifference = _pathDifference.Trim(Path.DirectorySeparatorChar, ' ');
            return true;
        }
    }
}

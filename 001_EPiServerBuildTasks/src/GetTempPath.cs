/*
 * Exposes Path.GetTempPath as the read-only output TempPath, which stays null until Execute runs.
 */
using System;
using System.IO;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;

namespace EPiServer.Build.Tasks
{
    public class GetTempPath : Task
    {
        private string _tempPath;

        [Output]
        public String TempPath { get { return _tempPath; } }

		public override bool Execute()
		{
            _tempPath = Path.GetTempPath();
            return true;
		}
    }
}

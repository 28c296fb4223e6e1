/*
 * Signs each item in SigningTargets with signtool.exe as an MSBuild tool task. Execute points
 * ToolPath at FrameworkSdkDir before handing over to the base task. ExecuteTool then runs the tool
 * once per file with its own "sign" command line, instead of the single command line the base
 * would build. A file whose signing exits with code 2 is retried with growing pauses.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;

namespace EPiServer.Build.Tasks
{
    public class SignFiles : ToolTaskBase
    {
        private string _frameworkSdkDir = null;
        private ITaskItem[] _assemblies;

        public SignFiles()
        {	
        }

	    protected override string ToolName 
        {
		    get { return "signtool.exe"; }
	    }

        public string FrameworkSdkDir 
        {
            get
            {
                return _frameworkSdkDir ??
                    Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                        @"Microsoft Visual Studio 8\SDK\v2.0\Bin");
            }
            set { _frameworkSdkDir = value; }
        }

		[Required]
		public string CertificateThumbprint { get; set; }

		public string TimestampUrl { get; set; }

        [Required]
        public ITaskItem[] SigningTargets 
        {
            get { return _assemblies; }
            set { _assemblies = value; }
        }

        protected override string GenerateCommandLineCommands() 
        {
            // There is no shared command line, because ExecuteTool builds one for each file.
            return null;
        }

        public override bool Execute() 
        {
            ToolPath = FrameworkSdkDir;
            return base.Execute();
        }

		protected override int ExecuteTool(string pathToTool, string responseFileCommands, string commandLineCommands)
		{
			int exitCode = 0;
			int returnValue = 0;
			string timestamping = string.IsNullOrEmpty(this.TimestampUrl) ? string.Empty : "/t " + this.TimestampUrl;

			foreach (ITaskItem assembly in _assemblies) 
			{
				string tmpCommandLineCommands = string.Format(@"sign /sha1 {0} {1} ""{2}""", this.CertificateThumbprint, timestamping, assembly.ItemSpec);
				int NoOfRetries = 6;

				// Retry if it failed. Signtool often fails once after a copy operation.
				for (int i = 0; i<NoOfRetries; i++)
				{
					exitCode = base.ExecuteTool(pathToTool, responseFileCommands, tmpCommandLineCommands);
					if(exitCode == 0)
						break;

					// Only exit code 2 is retried, up to 6 attempts in all, with pauses of 1, 2,
					// 4, 8 and 16 seconds, so 31 seconds at most. Any other non-zero code logs an
					// error and stops the attempts for that file at once.
					if (exitCode == 2)
					{
						if (i < NoOfRetries - 1)
						{
							this.Log.LogWarning("Failed to sign '{0}'. Trying again (retry {1} of {2})", assembly.ItemSpec, i + 1, NoOfRetries);
							Thread.Sleep(1000 * (1<<i)); // exponential backoff in wait time
						}
						else
						{
							this.Log.LogError("Failed to sign '{0}' despite {1} retries.", assembly.ItemSpec, NoOfRetries);
						}

						continue;
					} else {
						this.Log.LogError("Failed to sign '{0}'.", assembly.ItemSpec, NoOfRetries);
						break;
					}
				}

				// A failure does not stop the loop; the last non-zero exit code is the one returned.
				if (exitCode != 0)
					returnValue = exitCode;
			}

			return returnValue;
		}
    }
}

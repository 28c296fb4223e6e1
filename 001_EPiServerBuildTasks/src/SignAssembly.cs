/*
 * Re-signs assemblies by running sn.exe once per item in Assemblies, with "-q -Rc" and the key
 * container EPiServerProduct. Execute points ToolPath at FrameworkSdkDir before the ToolTask
 * pipeline runs. ExecuteTool replaces the single tool run with one base run per assembly, logging
 * each failure and returning a non-zero code if any run failed.
 */
using System;
using System.IO;
using Microsoft.Build.Framework;

namespace EPiServer.Build.Tasks
{
    public class SignAssembly : ToolTaskBase
    {

        private ITaskItem[] _assemblies;

        private string _frameworkSdkDir;

        protected override string ToolName
        {
            get
            {
                return "sn.exe";
            }
        }

        public ITaskItem[] Assemblies
        {
            get
            {
                return _assemblies;
            }
            set
            {
                _assemblies = value;
            }
        }

        public string FrameworkSdkDir
        {
            get
            {
                // When nothing is set, the SDK Bin folder under Program Files is used.
                return _frameworkSdkDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Microsoft Visual Studio 8\SDK\v2.0\Bin");
            }
            set
            {
                _frameworkSdkDir = value;
            }
        }

        /// <summary>
        /// Null because ExecuteTool builds its own arguments for each assembly.
        /// </summary>
        protected override string GenerateCommandLineCommands()
        {
            return null;
        }

        public override bool Execute()
        {
            // Must come before base.Execute, which resolves the tool through
            // GenerateFullPathToTool as ToolPath plus ToolName.
            ToolPath = FrameworkSdkDir;

            return base.Execute();
        }

        /// <summary>
        /// Keeps signing the remaining assemblies after a failure and returns the exit code of the
        /// last failing one, or 0. Null Assemblies throws here; an empty array returns 0 without
        /// running sn.exe.
        /// </summary>
        protected override int ExecuteTool(string pathToTool, string responseFileCommands, string commandLineCommands)
        {
            int returnValue = 0;
            foreach (ITaskItem item in Assemblies)
            {
                string cmdArguments = String.Format(@"-q -Rc ""{0}"" EPiServerProduct", item.ItemSpec);
                Log.LogMessage(MessageImportance.High, "Signing " + item.ItemSpec);

                int localReturn = base.ExecuteTool(pathToTool, responseFileCommands,
                    cmdArguments);

                if (localReturn != 0)
                {
                    Log.LogError("Failed to sign '{0}'.", item.ItemSpec);
                    // A non-zero return makes ToolTask report the task as failed.
                    returnValue = localReturn;
                }
            }
            return returnValue;
        }

    }
}

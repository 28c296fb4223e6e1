/*
 * MSBuild task that stamps a four-part version into each listed source file by replacing every
 * line that matches the AssemblyVersion attribute pattern. Each file is read line by line into an
 * in-memory copy, and the file is overwritten from that copy only when the version differed or
 * Force is set. Reading finishes and the reader is closed before the file is reopened for writing.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System.Reflection;

namespace EPiServer.Build.Tasks
{
    public class SetVersion : Task
    {
        public SetVersion()
        {
        }

        public override bool Execute()
        {
            foreach (ITaskItem item in Files)
            {
                bool versionChanged = false;
                string text;
                text = String.Format("{0}.{1}.{2}.{3}", this.Major, this.Minor, this.Build, this.Revision);

                Log.LogMessage(MessageImportance.Low, "Attempting to update version attribute in '{0}' with new version {1}", item.ItemSpec, text);

                // Items with an empty ItemSpec are skipped.
                if (item.ItemSpec.Length == 0) continue;

                StreamReader reader;
                reader = File.OpenText(item.ItemSpec);
                StringWriter newVersion = new StringWriter();
                try
                {
                    // Only lines that start with the AssemblyVersion attribute match;
                    // AssemblyFileVersion lines are copied unchanged.
                    Regex pattern = new Regex("^\\[assembly: AssemblyVersion\\(\\\"([0-9]+)\\.([0-9]+)\\.([0-9]+)\\.([0-9]+)");

                    string line = reader.ReadLine();

                    while (line != null)
                    {
                        Match match = pattern.Match(line);
                        if (match.Success)
                        {
                            Version oldVersion = new Version(match.Result("$1.$2.$3.$4"));
                            Version newVer = new Version(text);
                            // Each matching line overwrites versionChanged, so with several
                            // matches the last one decides.
                            versionChanged = oldVersion != newVer;
                            // The whole matched line is replaced by this canonical form, so any
                            // text after the version on that line is dropped.
                            newVersion.WriteLine("[assembly: AssemblyVersion(\"{0}\")]", newVer);
                            Log.LogMessage(MessageImportance.Low, "Discovered version attribute in '{0}' with version {1}", item.ItemSpec, oldVersion);
                            if (versionChanged)
                            {
                                Log.LogMessage(MessageImportance.Normal, "Version updated from '{0}' to {1}", oldVersion, newVer);

                            }
                            else
                            {
                                Log.LogMessage(MessageImportance.Normal, "Version already up to date");
                            }
                        }
                        else
                        {
                            // WriteLine ends every copied line with the environment's newline,
                            // including the last one.
                            newVersion.WriteLine(line);
                        }
                        line = reader.ReadLine();
                    }
                }
                catch (Exception ex)
                {
                    // Failing here stops the task at this file; files earlier in the list that
                    // were already rewritten stay rewritten.
                    Log.LogErrorFromException(ex);
                    return false;
                }
                finally { reader.Close(); }

                // Force rewrites the file even when nothing matched or the version was already
                // current.
                if (versionChanged || Force)
                {
                    //Skriv om filen med den nya strängen
                    StreamWriter streamWriter;
                    // Overwrites the file using StreamWriter's default UTF-8 encoding.
                    streamWriter = new StreamWriter(item.ItemSpec, false);
                    try
                    {
                        streamWriter.Write(newVersion.ToString());
                    }
                    finally { streamWriter.Close(); }

                }
            }
            return true;
        }

        private int _build;

        [Required]
        public int Build
        {
            get { return _build; }
            set { _build = value; }
        }

        private ITaskItem[] _files;
        [Required]
        public ITaskItem[] Files
        {
            get { return _files; }
            set { _files = value; }
        }

        private bool _force;

        /// <summary>
        /// Optional; defaults to false.
        /// </summary>
        public bool Force
        {
            get { return _force; }
            set { _force = value; }
        }


        private int _major;
        [Required]
        public int Major
        {
            get { return _major; }
            set { _major = value; }
        }

        private int _minor;
        [Required]
        public int Minor
        {
            get { return _minor; }
            set { _minor = value; }
        }

        private int _revision;
        [Required]
        public int Revision
        {
            get { return _revision; }
            set { _revision = value; }
        }
    }
}

/*
 * MSBuild task that reads a four-part version either from a C# source file, via the first line
 * matching the assembly attribute pattern, or from an assembly file's metadata. It exposes the
 * parts as Major, Minor, Build and Revision, plus a joined VersionString. FileVersion switches the
 * C# search to the AssemblyFileVersion attribute and is rejected for assemblies. Any other
 * extension returns false without logging anything.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System.Reflection;

namespace EPiServer.Build.Tasks
{
    public class GetVersion : Task
    {
        /// <summary>
        /// Both patterns are anchored at the start of the line and need this exact text, so
        /// indented lines or a namespace-qualified attribute do not match. Text after the fourth
        /// number is not checked.
        /// </summary>
        private const string _assemblyVersionPattern = "^\\[assembly: AssemblyVersion\\(\\\"([0-9]+)\\.([0-9]+)\\.([0-9]+)\\.([0-9]+)";
        private const string _fileVersionPattern = "^\\[assembly: AssemblyFileVersion\\(\\\"([0-9]+)\\.([0-9]+)\\.([0-9]+)\\.([0-9]+)";

        
        public override bool Execute()
        {
            // Lowercasing lets ".DLL" or ".CS" take the same branches.
            string ext = Path.GetExtension(FilePath).ToLower();
            if (ext == ".cs")
            {
                return GetVersionFromCSharpFile(FilePath);
            }
            
            if (ext == ".exe" || ext == ".dll")
            {
                // Only the assembly version is read from an assembly's metadata, so asking for the
                // file version fails here.
                if (FileVersion)
                {
                    Log.LogMessage(MessageImportance.High,
                                   "Cannot read file version from assembly only C# file (e.g. AssemblyInfo.cs).");
                    return false;
                }

                return GetVersionFromAssembly(FilePath);
            }

            return false;
        }

        private bool GetVersionFromAssembly(string filePath)
        {
            // Reads the version from the file's metadata without loading the assembly for
            // execution.
            AssemblyName name = System.Reflection.AssemblyName.GetAssemblyName(filePath);
            _major = name.Version.Major;
            _minor = name.Version.Minor;
            _build = name.Version.Build;
            _revision = name.Version.Revision;
            Log.LogMessage(MessageImportance.Low, "Version information found in '{0}' with version {1}", FilePath, VersionString);
            return true;
        }

        bool _fileVersion;
        public bool FileVersion
        {
            get { return _fileVersion; }
            set { _fileVersion = value; }
        }

        private bool GetVersionFromCSharpFile(string filePath)
        {
            StreamReader reader = File.OpenText(filePath);
            try
            {
                string input = null;
                Regex pattern;
                
                pattern = new Regex(FileVersion ? _fileVersionPattern : _assemblyVersionPattern);

                while ((input = reader.ReadLine()) != null)
                {
                    // Only the first matching line counts. When no line matches, the method
                    // returns false and the outputs keep their defaults of 0.
                    Match match = pattern.Match(input);
                    if (match.Success)
                    {
                        _major = Int32.Parse(match.Result("$1"));
                        _minor = Int32.Parse(match.Result("$2"));
                        _build = Int32.Parse(match.Result("$3"));
                        _revision = Int32.Parse(match.Result("$4"));
                        Log.LogMessage(MessageImportance.Low, "Discovered version attribute in '{0}' with version {1}", FilePath, VersionString);
                        return true;
                    }
                }
            }
            finally
            {
                // Runs on the early return after a match as well, so the file is always closed.
                reader.Close();
            }
            return false;
        }

        int _build;

        [Output]
        public int Build
        {
            get { return _build; }
        }

        private string _filePath;

        [Required]
        public string FilePath
        {
            get { return _filePath; }
            set { _filePath = value; }
        }

        private int _major;

        [Output]
        public int Major
        {
            get { return _major; }
        }

        private int _minor;

        [Output]
        public int Minor
        {
            get { return _minor; }
        }

        private int _revision;

        [Output]
        public int Revision
        {
            get { return _revision; }
        }

        [Output]
        public string VersionString
        {
            get { return String.Format("{0}.{1}.{2}.{3}", Major, Minor, Build, Revision); }
        }
    }
}

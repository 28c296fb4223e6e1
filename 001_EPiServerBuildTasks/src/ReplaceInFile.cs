/*
 * Copies File to TargetFile line by line, applying a set of text replacements to each line.
 * ReplacementMap parses Replace into key/value pairs on first use. Execute creates the target
 * directory if needed, applies every pair to each line, logs lines that changed, and writes the
 * result. Errors while writing are logged and fail the task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace EPiServer.Build.Tasks
{
    public class ReplaceInFile : Task
    {
        #region Private Fields
        private String _file;

        private String _target;

        private String _replace;

        private Dictionary<String, String> _replacementMap;
        
        #endregion

        #region Public Properties
        [Required]
        public String File
        {
            get
            {
                return _file;
            }
            set
            {
                _file = value;
            }
        }

        [Required]
        public String TargetFile
        {
            get
            {
                return _target;
            }
            set
            {
                _target = value;
            }
        }

        [Required]
        public String Replace
        {
            get
            {
                return _replace;
            }
            set
            {
                _replace = value;
            }
        }

        /// <summary>
        /// Built once and cached, so changing Replace after the first read has no effect on the
        /// map.
        /// </summary>
        protected internal Dictionary<string, string> ReplacementMap
        {
            get
            {
                if (_replacementMap == null)
                {
                    _replacementMap = new Dictionary<string, string>();
                    // Replace has the form "key=value;key2=value2". Empty entries are skipped. A
                    // duplicate key throws, and so does an entry with no '='. Only the first '='
                    // separates key and value.
                    var replacements = this.Replace.Split(';');
                    foreach (var replacement in replacements)
                    {
                        if (string.IsNullOrEmpty(replacement))
                            continue;

                        // "version=1.0;name=a=b" gives keys "version" and "name" with values "1.0"
                        // and "a=b". An entry such as "=x" gives an empty key, which makes
                        // String.Replace throw in Execute.
                        var separatedReplacement = replacement.Split(new char[] { '=' }, 2);
                        _replacementMap.Add(separatedReplacement[0], separatedReplacement[1]);
                    }
                }
                return _replacementMap;
            }
        }

        #endregion

        #region Public Methods
        
        public override bool Execute()
        {
            // Opened before the try block, so a missing source file throws out of Execute instead
            // of being logged.
            StreamReader reader = System.IO.File.OpenText(File);
            String targetDir = Path.GetDirectoryName(TargetFile);

            // GetDirectoryName returns an empty string for a bare file name, so the current
            // directory is used.
            if (targetDir == string.Empty)
            {
                targetDir = ".";
            }

            if (!Directory.Exists(targetDir))
            {
                Directory.CreateDirectory(targetDir);
            }

            StreamWriter writer = null;
            try
            {
                // Overwrites any existing target. WriteLine ends every line, including the last,
                // with Environment.NewLine, so original line endings are not kept.
                writer = new StreamWriter(TargetFile);
                Log.LogMessage("Writing file: " + TargetFile);
                String line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Hash codes are compared to detect whether any replacement changed the line;
                    // the result only controls the "Modified" log message.
                    int originalHashCode = line.GetHashCode();
                    // Replacements run one after another in the map's enumeration order, so text
                    // produced by one pair can be replaced again by a later key.
                    foreach (var replacementKey in ReplacementMap.Keys)
                    {
                        // String.Replace is ordinal and case-sensitive and replaces every
                        // occurrence in the line.
                        line = line.Replace(replacementKey, ReplacementMap[replacementKey]);
                    }

                    if (originalHashCode != line.GetHashCode())
                    {
                        this.Log.LogMessage("Modified: " + line);
                    }
                    
                    writer.WriteLine(line);
                    
                }
            }
            catch (Exception e)
            {
                Log.LogErrorFromException(e);
                return false;
            }
            finally
            {
                // Runs on both success and failure, so the source file is released either way.
                reader.Close();
                if (writer != null)
                    writer.Close();
            }

            return true;
        }

        #endregion
    }
}

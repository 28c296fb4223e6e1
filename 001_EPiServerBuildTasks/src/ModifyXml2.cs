/*
 * Applies an XML modification file to a target XML file through XmlInstallationManager, as an
 * MSBuild task. Execute first skips the work when the target is newer than the modification file.
 * It then calls ApplyModification, which parses the Replaces and Namespaces strings into
 * dictionaries and passes them to UpdateXml. Any exception from ApplyModification is logged and
 * fails the task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using EPiServer.Install;
using EPiServer.Install.Xml;

namespace EPiServer.Build.Tasks
{
    public class ModifyXml2 : Task
    {
        private string _modificationFile;
        private string _targetFile;
        private bool _skipIfExist = true;
        /// <summary>
        /// Defaults to true, so the timestamp check runs unless it is turned off.
        /// </summary>
        private bool _skipIfUpToDate = true;
        private string _replaces = null;
        private string _namespaces = null;

        [Required]
        public string ModificationFile
        {
            get { return _modificationFile; }
            set { _modificationFile = value; }
        }
        [Required]
        public string TargetFile
        {
            get { return _targetFile; }
            set { _targetFile = value; }
        }

        public bool SkipIfExist
        {
            get { return _skipIfExist; }
            set { _skipIfExist = value; }
        }

        public bool SkipIfUpToDate
        {
            get { return _skipIfUpToDate; }
            set { _skipIfUpToDate = value; }
        }

        public string Replaces
        {
            get { return _replaces; }
            set { _replaces = value; }
        }

        public string Namespaces
        {
            get { return _namespaces; }
            set { _namespaces = value; }
        }


        public override bool Execute()
        {
            // The target file should only be generated if it doesn't exists or if the modification file has been modified after the initial genreation of the target file
            if (SkipIfUpToDate)
            {
                FileInfo target = new FileInfo(TargetFile);
                if (target.Exists)
                {
                    FileInfo config = new FileInfo(ModificationFile);
                    // The target must be strictly newer to be skipped. Equal timestamps, or a
                    // target older than its source, cause the file to be regenerated.
                    if (target.LastWriteTimeUtc > config.LastWriteTimeUtc)
                    {
                        Log.LogMessage(string.Format("Generating of '{0}' is skipped becuase the target file is up to date", TargetFile));
                        return true;
                    }
                }
            }

            Log.LogMessage("Generating Xml File from template");
            Log.LogMessage("ModificationFile: " + ModificationFile);
            Log.LogMessage("TargetFile: " + TargetFile);

            // Stays -1 when ApplyModification throws, so the task fails. Only a return value of 0
            // counts as success.
            int retVal = -1;
            try
            {
                retVal = ApplyModification(ModificationFile, TargetFile);
            }
            catch (System.Exception e)
            {
                Log.LogErrorFromException(e);
            }

            return (retVal == 0);
        }

        #region Install tasks
        /// <summary>
        /// Being virtual, this method can be replaced in a subclass. This version returns 0
        /// whenever UpdateXml returns without throwing.
        /// </summary>
        public virtual int ApplyModification(string modificationFile, string targetFile)
        {
            InstallationManager manager = InstallationManager.Create();
            XmlInstallationManager xmlInstallationManager = new XmlInstallationManager(manager);

            Dictionary<string, string> replacements = null;
            // Replaces has the form "key=value;key=value". Empty entries from doubled or trailing
            // semicolons are dropped, and whitespace around keys and values is trimmed. An entry
            // with no "=", or a repeated key, throws, and Execute logs that as a failure. An empty
            // or null Replaces passes null to UpdateXml.
            if (!string.IsNullOrEmpty(Replaces))
            {
                replacements = new Dictionary<string, string>();
                string[] repls = Replaces.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string repl in repls)
                {
                    string[] entry = repl.Split(new char[] { '=' }, 2);
                    // Only the first "=" separates key and value, e.g. "a=b=c" gives value "b=c".
                    replacements.Add(entry[0].Trim(), entry[1].Trim());
                }
            }

            Dictionary<string, string> nameSpaces = null;
            if (!string.IsNullOrEmpty(Namespaces))
            {
                nameSpaces = new Dictionary<string, string>();
                string[] namespaces = Namespaces.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string ns in namespaces)
                {
                    string[] entry = ns.Split(new char[] { '=' }, 2);
                    // Same "prefix=uri;..." format as Replaces; a uri may contain "=".
                    nameSpaces.Add(entry[0].Trim(), entry[1].Trim());
                }
            }

            // The target file comes first, then the modification file. Either map is null when it
            // was not given.
            xmlInstallationManager.UpdateXml(targetFile, modificationFile, nameSpaces, replacements);

            return 0;
        }
        #endregion
    }
}

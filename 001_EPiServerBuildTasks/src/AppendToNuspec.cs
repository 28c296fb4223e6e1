using System.IO;
using System.Xml;

using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;

namespace EPiServer.Build.Tasks
{
    /// <summary>
    /// An msbuild task that appends a set of specified files to a nuspec-file.
    /// </summary>
    public class AppendToNuspec : Task
    {
        private const string NuspecNamespace = @"http://schemas.microsoft.com/packaging/2010/07/nuspec.xsd";

        private string _nuspecTemplateFile;

        private string _nuspecOutputFile;

        private string _targetBasePath;

        private ITaskItem[] _filesToAppend;

        /// <summary>
        /// The nuspec-file to use as a base, its content will remain as add the files will be appended
        /// </summary>
        [Required]
        public string NuspecTemplateFile 
        { 
            get { return _nuspecTemplateFile; } 
            set { _nuspecTemplateFile = value; } 
        }

        /// <summary>
        /// The name of the nuspec file that will be created, existing ones with the same name will be overwritten.
        /// </summary>
        [Required]
        public string NuspecOutputFile 
        { 
            get { return _nuspecOutputFile; } 
            set { _nuspecOutputFile = value; } 
        }

        /// <summary>
        /// The target location of where the files will be copied (in the nuget package), the original structure will be retained
        /// </summary>
        [Required]
        public string TargetBasePath
        {
            get { return _targetBasePath; }
            set { _targetBasePath = value; }
        }

        /// <summary>
        /// The files that should be appended to the nuspec
        /// </summary>
        [Required]
        public ITaskItem[] FilesToAppend 
        { 
            get { return _filesToAppend; } 
            set { _filesToAppend = value; } 
        }

        /// <summary>
        /// The main entry point for the msbuild task.
        /// </summary>
        public override bool Execute()
        {
            XmlDocument nuspec = new XmlDocument();
            nuspec.Load(NuspecTemplateFile);

            // The template's own namespace is used, so a template without one or with a newer
            // nuspec schema namespace matches /package too.
            string nuspecNamespace = nuspec.DocumentElement.NamespaceURI;
            XmlNamespaceManager namespaceManager = new XmlNamespaceManager(nuspec.NameTable);
            namespaceManager.AddNamespace("npkg", nuspecNamespace);

            XmlNode filesNode = nuspec.SelectSingleNode("/npkg:package/npkg:files", namespaceManager);

            // Create files-node if it does not exist
            if (filesNode == null)
            {
                var metaDataNode = nuspec.SelectSingleNode("/npkg:package", namespaceManager);
                // If the files element is missing, it is created under package in the template's
                // namespace so later file elements match the schema. A template without package
                // throws here.
                filesNode = metaDataNode.AppendChild(nuspec.CreateElement("files", nuspecNamespace));
            }

            foreach (var item in this.FilesToAppend)
            {
                // Build new file-node
                XmlElement fileElement = nuspec.CreateElement("file", nuspecNamespace);

                // The full path of the source file
                fileElement.SetAttribute("src", item.GetMetadata("FullPath"));

                // Sets the target structure within the nuget package
                fileElement.SetAttribute("target", Path.Combine(this.TargetBasePath, string.Format(@"{0}{1}{2}", item.GetMetadata("RecursiveDir"), item.GetMetadata("Filename"), item.GetMetadata("Extension"))));

                // Add new file to files-node
                filesNode.AppendChild(fileElement);
            }

            // The output is written to a separate file, so the template is never changed.
            nuspec.Save(this.NuspecOutputFile);
            return true;
        }
    }
}

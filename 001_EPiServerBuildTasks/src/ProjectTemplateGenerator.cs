namespace EPiServer.Build.Tasks
{
    using System;
    using System.IO;
    using Microsoft.Build.Framework;
    using Microsoft.Build.Utilities;
    using System.Xml;

    /// <summary>
    /// Task that generates an VSTemplate from a set of files.
    /// </summary>
    public class ProjectTemplateGenerator : Task
    {
        private ITaskItem[] _files;
        private string _replaceExtensions;
        private string _targetFile;
        private string _basePath;
        private string _name;
        private string _description;
        private string _defaultName;
        private string _targetProjectFileName;
        private string _projectFileName;
        private string _wizardAssembly;
        private string _wizardClass;
        private string _wizardData;

        /// <summary>
        /// Creates a new instance of the TemplateGenerator task.
        /// </summary>
        public ProjectTemplateGenerator()
            : base()
        {
        }


        /// <summary>
        /// Gets or sets the files (minus the base path) that should be included into the template.
        /// </summary>
        /// <value></value>
        [Required]
        public ITaskItem[] Files
        {
            get { return _files; }
            set { _files = value; }
        }

        /// <summary>
        /// Gets or sets the file extensions (WITHOUT wildcards and semicolon separated) of the files that should have
        /// their replace parameter-attribute set to true.
        /// </summary>
        public string ReplaceExtensions
        {
            get { return _replaceExtensions ?? string.Empty; }
            set { _replaceExtensions = value; }
        }

        /// <summary>
        /// Gets or sets the Path where the .vstemplate-file should be saved
        /// </summary>
        /// <value>The target file.</value>
        [Required]
        public string TargetFile
        {
            get { return _targetFile; }
            set { _targetFile = value; }
        }

        /// <summary>
        /// Gets or sets the base directory from where the files should be relative from.
        /// </summary>
        /// <value></value>
        [Required]
        public string BaseDirectory
        {
            get { return _basePath; }
            set { _basePath = value; }
        }

        /// <summary>
        /// Gets or sets the name of the project. If the name is not specified, 
        /// the default value "EPiServer Site" will be used.
        /// </summary>
        /// <value>The name.</value>
        public string Name
        {
            get { return _name ?? "EPiServer Site"; }
            set { _name = value; }
        }

        /// <summary>
        /// Gets or sets the description of the project. If the description is not specified, 
        /// the default value "Create a new EPiServer site." will be used.
        /// </summary>
        /// <value>The description.</value>
        public string Description
        {
            get { return _description ?? "Create a new EPiServer site."; }
            set { _description = value; }
        }

        /// <summary>
        /// Gets or sets the default name of the project. If the defaultName is not specified, 
        /// the default value "EPiServer" will be used.
        /// </summary>
        /// <value>The name of the default.</value>
        public string DefaultName
        {
            get { return _defaultName ?? "EPiServer"; }
            set { _defaultName = value; }
        }

        /// <summary>
        /// Gets or sets the name of the destination project file of the project. 
        /// If the targetProjectFileName is not specified, 
        /// the default value "EPiServer.csproj" will be used.
        /// </summary>
        /// <value>The name of the target project file.</value>
        public string TargetProjectFileName
        {
            get { return _targetProjectFileName ?? "EPiServer.csproj"; }
            set { _targetProjectFileName = value; }
        }

        /// <summary>
        /// Gets or sets the name of the source project file, which will be saved with the targetProjectFileName name in the destination project directory. 
        /// If the projectFileName is not specified, 
        /// the default value "EPiServer.csproj" will be used.
        /// </summary>
        /// <value>The name of the project file.</value>
        public string ProjectFileName
        {
            get { return _projectFileName ?? "EPiServer.csproj"; }
            set { _projectFileName = value; }
        }

        /// <summary>
        /// Gets or sets the assembly that includes the class which will be executed whilst creating new projects
        /// using the template.
        /// </summary>
        /// <value></value>
        public string WizardAssembly
        {
            get { return _wizardAssembly; }
            set { _wizardAssembly = value; }
        }

        /// <summary>
        /// Gets or sets the class (including namespace) within an assembly that should be executed to run custom logic
        /// when a new project is created from the template.
        /// </summary>
        /// <value></value>
        public string WizardClass
        {
            get { return _wizardClass; }
            set { _wizardClass = value; }
        }

        /// <summary>
        /// Gets or sets the extra wizard data.
        /// </summary>
        /// <value>The wizard data.</value>
        public string WizardData
        {
            get { return _wizardData; }
            set { _wizardData = value; }
        }

        /// <summary>
        /// Executes the task.
        /// </summary>
        /// <returns></returns>
        public override bool Execute()
        {
            // Both wizard settings or neither must be given, since the WizardExtension element
            // needs an assembly and a class.
            if ((string.IsNullOrEmpty(WizardAssembly) && !string.IsNullOrEmpty(WizardClass))
                || (string.IsNullOrEmpty(WizardClass) && !string.IsNullOrEmpty(WizardAssembly)))
            {
                Log.LogError("WizardAssembly and WizardClass must both be specified or not specified at all.");

                return false;
            }

            Log.LogMessage("Creating template file '{0}'", TargetFile);

            XmlWriterSettings settings = new XmlWriterSettings();
            // Newlines inside text are written as CRLF, whatever line endings the input values
            // use.
            settings.NewLineHandling = NewLineHandling.Replace;
            settings.NewLineChars = "\r\n";
            settings.IndentChars = "  ";
            settings.Indent = true;
            settings.CloseOutput = true;
            // CloseOutput makes disposing the writer also close the file stream it opened.
            using (XmlWriter xtw = XmlWriter.Create(TargetFile, settings))
            {
                xtw.WriteStartElement("VSTemplate", "http://schemas.microsoft.com/developer/vstemplate/2005");
                xtw.WriteAttributeString("Type", "Project");
                xtw.WriteAttributeString("Version", "2.0.0");

                xtw.WriteStartElement("TemplateData");
                xtw.WriteElementString("Name", Name);
                xtw.WriteElementString("Description", Description);
                xtw.WriteElementString("CreateNewFolder", "true");
                xtw.WriteElementString("DefaultName", DefaultName);
                xtw.WriteElementString("ProvideDefaultName", "true");
                xtw.WriteElementString("LocationField", "Enabled");
                xtw.WriteElementString("Icon", "EPiServer.ico");
                xtw.WriteElementString("ProjectType", "CSharp");
                xtw.WriteElementString("ProjectSubType", "Web");
                xtw.WriteElementString("SupportsMasterPage", "true");
                xtw.WriteEndElement();

                xtw.WriteStartElement("TemplateContent");

                xtw.WriteStartElement("Project");
                xtw.WriteAttributeString("TargetFileName", TargetProjectFileName);
                xtw.WriteAttributeString("File", ProjectFileName);
                xtw.WriteAttributeString("ReplaceParameters", "true");

                DirectoryInfo baseDirectory = new DirectoryInfo(BaseDirectory);
                // The trailing separator is stripped along with the base, so the item names come
                // out relative, e.g. "C:\site\" on "C:\site\a\b.aspx" gives "a\b.aspx". A separator
                // already ending BaseDirectory is not doubled.
                string fullBasePathName = baseDirectory.FullName.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                foreach (ITaskItem file in _files)
                {
                    Log.LogMessage("Adding file '{0}' as ProjectItem", file.ItemSpec);

                    FileInfo fi = new FileInfo(file.ItemSpec);
                    // Replace removes every occurrence of the base path, not just a leading one.
                    string name = fi.FullName.Replace(fullBasePathName, string.Empty);

                    // If nothing was replaced, the file lies outside the base directory. Returning
                    // here leaves a partly written template file behind.
                    if (fi.FullName.Length == name.Length)
                    {
                        // basePath was not found...
                        Log.LogError("Path '{0}' is not a subpath of '{1}'.", fi.FullName, baseDirectory.FullName);

                        return false;
                    }

                    xtw.WriteStartElement("ProjectItem");
                    // The extension must equal one entry of the list, so ".cs" does not match
                    // ".csproj", and a file without an extension never matches.
                    if (Array.IndexOf(ReplaceExtensions.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries), fi.Extension) >= 0)
                    {
                        xtw.WriteAttributeString("ReplaceParameters", "true");
                    }
                    xtw.WriteString(name);
                    xtw.WriteEndElement();
                }

                xtw.WriteEndElement(); // Project
                xtw.WriteEndElement(); // TemplateContent

                // Only the assembly is checked; the check above ensures that the class is set too.
                if (!string.IsNullOrEmpty(WizardAssembly))
                {
                    Log.LogMessage("Adding Wizard Extension \"{0}, {1}\".", WizardAssembly, WizardClass);
                    xtw.WriteStartElement("WizardExtension");
                    xtw.WriteElementString("Assembly", WizardAssembly);
                    xtw.WriteElementString("FullClassName", WizardClass);
                    xtw.WriteEndElement();
                }

                if (!string.IsNullOrEmpty(WizardData))
                {
                    xtw.WriteStartElement("WizardData");
                    xtw.WriteRaw(WizardData);
                    xtw.WriteEndElement();
                }

                xtw.WriteEndElement(); // VSTemplate
            }
            Log.LogMessage("Template file '{0}' created", TargetFile);

            return true;
        }
    }
}

using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using EPiServer.Build.Tools;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace EPiServer.Build.Tasks
{
    public class AppendToWixFragment : Task
    {
        private const string wixNamespace = @"http://schemas.microsoft.com/wix/2006/wi";

        private const string fragmentXml = @"<Wix xmlns='{3}'>
                <Fragment Id='{2}'>
                    <DirectoryRef Id='{1}' >
                    </DirectoryRef>
                    <ComponentGroup Id='{0}'>
                    </ComponentGroup>
                </Fragment>
            </Wix>";

        private string _file;

        private string _fragmentPrefix;

        private ITaskItem[] _files;

        private string _fileSource;
        
        private string _diskId;

        /// <summary>
        /// Value that makes the generated fragment, directory and component ids unique
        /// </summary>
        [Required]
        public string Discriminator { get; set; }

        /// <summary>
        /// Prefix for the fragment
        /// </summary>
        [Required]
        public string FragmentPrefix
        {
            get
            {
                return _fragmentPrefix;
            }
            set
            {
                _fragmentPrefix = value;
            }
        }
        
        /// <summary>
        /// Full path to the fragment file to generate
        /// </summary>
        [Required]
        public string FragmentFile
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

        /// <summary>
        /// File to append to the structure
        /// </summary>
        [Required]
        public ITaskItem[] FilesToAppend
        {
            get
            {
                return _files;
            }
            set
            {
                _files = value;
            }
        }
        
        /// <summary>
        /// Relative path to the folder where the files are 
        /// located. If it is a full path it make the installer fail on
        /// a different server because it is the one used at build and
        /// used to be at install time.
        /// </summary>
        [Required]
        public string FileSource
        {
            get
            {
                return _fileSource;
            }
            set
            {
                _fileSource = value;
            }
        }

        /// <summary>
        /// ID of the MediaTemplate to pack all the files in a single CAB
        /// </summary>
        public string DiskId
        {
            get
            {
                return _diskId ?? "1";
            }
            set
            {
                _diskId = value;
            }
        }

        /// <summary>
        /// The refrence in the WXS where this fragment will be included that includes [INSTALLDIR]
        /// </summary>
        [Required]
        public string DirectoryRef { get; set; }
        
        /// <summary>
        /// The name of the component group where the components must be generated
        /// </summary>
        [Required]
        public string ComponentGroupId { get; set; }

        public override bool Execute()
        {
            // Create the initial element:
            var fragmentDoc = new XmlDocument();
            // The format slots are 0 ComponentGroupId, 1 DirectoryRef, 2 the fragment id and 3 the
            // namespace. The fragment id is derived from Discriminator plus ComponentGroupId, so
            // it is the same on every build with those inputs.
            fragmentDoc.LoadXml(string.Format(fragmentXml, ComponentGroupId, DirectoryRef, "frag_" + GetHash(Discriminator + ComponentGroupId), wixNamespace));

            var nsManager = new XmlNamespaceManager(fragmentDoc.NameTable);
            nsManager.AddNamespace("wix", wixNamespace);

            // Get the node used to start generating content
            var installDirNode = fragmentDoc.SelectSingleNode("/wix:Wix/wix:Fragment/wix:DirectoryRef", nsManager);

            // Component group node used to append the computed components found on the folder and its subfolder to append with each component.
            var componentGroupNode = fragmentDoc.SelectSingleNode("/wix:Wix/wix:Fragment/wix:ComponentGroup", nsManager);

            // Add the file source
            AddAttribute(installDirNode, "FileSource", FileSource);

            foreach (var file in FilesToAppend)
            {
                GenerateApplicationStructure(installDirNode, file, componentGroupNode);
            }

            // Add the XML declaration
            fragmentDoc.PrependChild(fragmentDoc.CreateXmlDeclaration("1.0", "utf-8", null));

            fragmentDoc.Save(FragmentFile);
            return true;

        }

        /// <summary>
        /// Gets the first 8 characters or the complete name if it is shorter 
        /// </summary>
        /// <param name="name">File name</param>
        /// <returns>String of length 1 - 8</returns>
        private string Get8Name(string name)
        {
            var lenght = Math.Min(8, name.Length);
            return name.Substring(0, lenght);
        }

        /// <summary>
        /// Converts the byte array to a string
        /// </summary>
        /// <param name="ba">Byte array to generate string from</param>
        /// <returns>Unique string for the given input</returns>
        private string ConvertByteArrayToString(byte[] ba)
        {
            // The output is Base64 with '+' and '/' swapped for '.' and '_' and the padding
            // removed. A 20-byte SHA-1 therefore yields 27 characters.
            return Convert.ToBase64String(ba).Replace('+', '.').Replace('/', '_').TrimEnd('=');
        }

        /// <summary>
        /// Generate the hash value to use on referencing the component on a Id value
        /// </summary>
        /// <param name="input">String to convert</param>
        /// <returns>Hash</returns>
        private string GetHash(string input)
        {
            // The hash makes ids deterministic: the same path always gets the same id across
            // builds.
            var sha1 = SHA1.Create();
            var hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(input));
            return ConvertByteArrayToString(hash);
        }
        
        
        private string GenerateComponentGuid(string componentId)
        {
            // Easier for us to read the GUID ids if the case is uppercase.
            var guid = GuidExtension.CreateDeterministicGuid(this.Discriminator + "-" + componentId);
            // The GUID depends only on Discriminator and the component id, so a file keeps its
            // component GUID from one build to the next.
            return guid.ToString("D").ToUpper();
        }

        /// <summary>
        /// Generates the Directory, Component, File, ComponentRef elements.
        /// </summary>
        /// <param name="installDirNode">The root node of the template to append the created elements</param>
        /// <param name="file">The file to generate the structure for</param>
        /// <param name="componentGroupNode">The component group to append the  ComponentRefs</param>
        private void GenerateApplicationStructure(XmlNode installDirNode, ITaskItem file, XmlNode componentGroupNode)
        {
            var nsManager = new XmlNamespaceManager(installDirNode.OwnerDocument.NameTable);
            nsManager.AddNamespace("wix", wixNamespace);
            
            var recursiveDir = file.GetMetadata("RecursiveDir");

            // Split path and handle from the root installDir folder
            var dirs = recursiveDir.Split(new[] { System.IO.Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);

            var currentNode = installDirNode;
            XmlNode selectedNode = null;
            var wixSelect = string.Format(@"//wix:DirectoryRef[@Id='{0}']", DirectoryRef);
            // This path, e.g. "INSTALLDIR/bin/x86", is hashed into the Directory id. The same
            // folder reached by several files therefore gets one id.
            var currentDirXPath = this.DirectoryRef;

            // Create the directory elements
            foreach (var dir in dirs)
            {
                // Select element:
                wixSelect += string.Format("/wix:Directory[@Name='{0}']", dir);
                currentDirXPath += "/" + dir;
                // An existing Directory with this name chain is reused, so files in the same
                // folder share one element instead of creating duplicates.
                selectedNode = currentNode.SelectSingleNode(wixSelect, nsManager);

                // Create element if needed:
                if (selectedNode == null)
                {
                    // Create element:
                    var parentElem = installDirNode.OwnerDocument.CreateElement("", @"Directory", wixNamespace);

                    // Add name and id attributes:
                    this.AddAttribute(parentElem, "Name", dir);
                    this.AddAttribute(parentElem, "Id", "dir_" + GetHash(currentDirXPath));

                    // Add comment:
                    currentNode.AppendChild(installDirNode.OwnerDocument.CreateComment(currentDirXPath));

                    // Append element:
                    currentNode.AppendChild(parentElem);
                    currentNode = parentElem;
                }
                else
                {
                    currentNode = selectedNode;
                }
            }

            var wixComponent = installDirNode.OwnerDocument.CreateElement("", @"Component", wixNamespace);
            // The component id hashes the folder path plus the file name. Two items with the same
            // relative path and name therefore produce the same id.
            var compPath = string.Format("{0}/{1}",currentDirXPath,file.GetMetadata("Filename")+file.GetMetadata("Extension"));
            var compHash = GetHash(compPath);
            var compId = "comp_" + compHash;
            this.AddAttribute(wixComponent, "Id", compId);
            this.AddAttribute(wixComponent, "Guid", GenerateComponentGuid(compId));
            this.AddAttribute(wixComponent, "DiskId",DiskId);

            currentNode.AppendChild(wixComponent);

            // Add the wix component in the component group
            var wixComponentRef = installDirNode.OwnerDocument.CreateElement("", @"ComponentRef", wixNamespace);

            this.AddAttribute(wixComponentRef, "Id", compId);

            componentGroupNode.AppendChild(installDirNode.OwnerDocument.CreateComment(compPath));
            componentGroupNode.AppendChild(wixComponentRef);

            // Add the wix file reference
            var wixFile = installDirNode.OwnerDocument.CreateElement("", @"File", wixNamespace);
            
            this.AddAttribute(wixFile, "Name", file.GetMetadata("Filename") + file.GetMetadata("Extension"));
            
            // The File id reuses the component's hash, pairing each File with exactly one
            // Component.
            this.AddAttribute(wixFile, "Id", "file_" + compHash);

            wixComponent.AppendChild(wixFile);
        }

        /// <summary>
        /// Helper method to add attributes to a specific XMLNode
        /// </summary>
        /// <param name="node">Node where the attribute should be added</param>
        /// <param name="name">Name of the attribute</param>
        /// <param name="value">Value of the attribute</param>
        private void AddAttribute(XmlNode node, string name, string value)
        {
            var attribute = node.OwnerDocument.CreateAttribute(name);
            attribute.Value = value;
            node.Attributes.Append(attribute);
        }
    }
}

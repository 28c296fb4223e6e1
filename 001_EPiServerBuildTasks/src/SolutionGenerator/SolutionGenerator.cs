/*
 * MSBuild task that writes a solution file from a list of project files. A first pass loads each
 * project's XML and maps its AssemblyName to its ProjectGuid. Loading everything first lets
 * dependencies be resolved no matter which project comes first. A second pass writes one Project
 * entry per project with a GUID and an assembly name. It adds a dependency section for each
 * Reference whose Include equals another listed project's assembly name. A third pass writes Debug
 * and Release Any CPU configuration lines for the same projects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace EPiServer.Build.Tasks.SolutionGenerator
{
    public class SolutionGenerator : Task
    {
        private ITaskItem[] _projectFiles;
        private string _solutionFile;

        [Required]
        public ITaskItem[] ProjectFiles
        {
            get { return _projectFiles; }
            set { _projectFiles = value; }
        }

        public string SolutionFile
        {
            get { return _solutionFile; }
            set { _solutionFile = value; }
        }



        public override bool Execute()
        {
            // FileInfo uses reference equality, so listing the same path twice gives two separate
            // entries.
            Dictionary<FileInfo, XmlDocument> dictionary = new Dictionary<FileInfo, XmlDocument>();
            // Assembly-name lookups ignore case, using the current culture.
            Dictionary<string, string> dictionaryOutputGuids = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);

            foreach (ITaskItem item in ProjectFiles)
            {
                FileInfo projectFile = new FileInfo(item.ItemSpec);
                // Progress goes to the console, not to the build log.
                Console.Write(projectFile.Directory.Name + " project found and... ");
                XmlDocument projectXml = new XmlDocument();
                projectXml.Load(projectFile.FullName);
                dictionary.Add(projectFile, projectXml);

                XmlNode nodeGuid = FindNode("ProjectGuid", projectXml);
                XmlNode nodeAssemblyName = FindNode("AssemblyName",projectXml);
                if (nodeAssemblyName != null)
                {
                    // A second project with the same AssemblyName makes Add throw. A project that
                    // has an AssemblyName but no ProjectGuid fails when InnerText is read.
                    dictionaryOutputGuids.Add(nodeAssemblyName.InnerText, nodeGuid.InnerText);
                }
                Console.WriteLine("added");
            }

            // Overwrites the target; Encoding.UTF8 writes a byte order mark, followed by a blank
            // line before the header.
            StreamWriter writer = new StreamWriter(SolutionFile,false, System.Text.Encoding.UTF8);
            writer.WriteLine();
            writer.WriteLine("Microsoft Visual Studio Solution File, Format Version 9.00");
            writer.WriteLine("# Visual Studio 2005");

            // The C# project-type GUID serves every project entry.
            Guid projectTypeGuid = new Guid("FAE04EC0-301F-11D3-BF4B-00C04F79EFBC");
            foreach (FileInfo file in dictionary.Keys)
            {
                XmlDocument projectXml = dictionary[file];
                
                XmlNode nodeGuid = FindNode("ProjectGuid", projectXml);
                XmlNode nodeAssemblyName = FindNode("AssemblyName", projectXml);
                // Projects lacking either node are skipped here and in the configuration loop, so
                // both sections list the same projects.
                if (nodeGuid == null || nodeAssemblyName == null)
                    continue;

                string projectGuid = nodeGuid.InnerText;
                string projectAssemblyName = nodeAssemblyName.InnerText;

                // Arguments in order: {0} the project GUID as written in the project, {1} the
                // absolute project path, {2} the assembly name used as the display name, {3} the
                // type GUID in braced uppercase "B" form.
                writer.WriteLine("Project(\"{3}\") = \"{2}\", \"{1}\", \"{0}\"", projectGuid, file.FullName, projectAssemblyName, projectTypeGuid.ToString("B").ToUpper());

                List<XmlNode> references = new List<XmlNode>();
                // Collects every element named Reference at any depth; each one must have an
                // Include attribute for the lookup below.
                FindNodes("Reference", projectXml, references);

                bool dependencies = false;
                foreach (XmlNode reference in references)
                {
                    if (dictionaryOutputGuids.ContainsKey(reference.Attributes["Include"].Value))
                    {
                        if (!dependencies)
                        {
                            // The section header is written only once, and only when at least one
                            // reference resolves to a listed project; each entry has the form
                            // "{guid} = {guid}".
                            writer.WriteLine("\tProjectSection(ProjectDependencies) = postProject");
                            dependencies = true;
                        }
                        writer.WriteLine("\t\t{0} = {0}", dictionaryOutputGuids[reference.Attributes["Include"].Value]);
                    }
                }
                if (dependencies)
                {
                    writer.WriteLine("\tEndProjectSection");
                }
                writer.WriteLine("EndProject");
            }

            // Only these two configurations, both on Any CPU, are declared for the solution and
            // for every project.
            writer.WriteLine("Global\r\n\tGlobalSection(SolutionConfigurationPlatforms) = preSolution\r\n\t\tDebug|Any CPU = Debug|Any CPU\r\n\t\tRelease|Any CPU = Release|Any CPU\r\n\tEndGlobalSection");
            writer.WriteLine("\tGlobalSection(ProjectConfigurationPlatforms) = postSolution");

            foreach (FileInfo file in dictionary.Keys)
            {
                XmlDocument projectXml = dictionary[file];

                XmlNode nodeGuid = FindNode("ProjectGuid", projectXml);
                XmlNode nodeAssemblyName = FindNode("AssemblyName", projectXml);
                if (nodeGuid == null || nodeAssemblyName == null)
                    continue;

                string projectGuid = nodeGuid.InnerText;
                writer.WriteLine("\t\t{0}.Debug|Any CPU.ActiveCfg = Debug|Any CPU", projectGuid);
                writer.WriteLine("\t\t{0}.Debug|Any CPU.Build.0 = Debug|Any CPU", projectGuid);
                writer.WriteLine("\t\t{0}.Release|Any CPU.ActiveCfg = Release|Any CPU", projectGuid);
                writer.WriteLine("\t\t{0}.Release|Any CPU.Build.0 = Release|Any CPU", projectGuid);
            }

            writer.WriteLine("\tEndGlobalSection");
            writer.WriteLine("EndGlobal");
            writer.Close();

            return true;
        }

        /// <summary>
        /// Pre-order walk that tests the node itself first, so calling it with the document visits
        /// every element in document order.
        /// </summary>
        private static void FindNodes(string nodeName, XmlNode node, List<XmlNode> matches)
        {
            if (node.Name == nodeName)
            {
                matches.Add(node);
            }
            foreach (XmlNode child in node.ChildNodes)
            {
                FindNodes(nodeName, child, matches);
            }
        }

        /// <summary>
        /// Depth-first search that returns the first element in document order whose Name equals
        /// nodeName, or null when there is none. Name includes any prefix, so elements in a default
        /// namespace match by their local name.
        /// </summary>
        private static XmlNode FindNode(string nodeName, XmlNode node)
        {
            if (node.Name == nodeName)
            {
                return node;
            }
            else
            {
                foreach (XmlNode child in node.ChildNodes)
                {
                    XmlNode ret = FindNode(nodeName, child);
                    if (ret != null)
                    {
                        return ret;
                    }
                }
                return null;
            }
        }
    }
}

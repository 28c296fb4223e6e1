/*
 * Runs the build tasks that read and write files and folders (SQL script joining, database version
 * lookup, project templates, CSS relocation, WiX fragments, path differences and CVS change logs)
 * against real files in a fresh temporary folder. Each test fills the folder, sets the task's
 * inputs, runs Execute and then reads back the files or output properties the task produced. xUnit
 * makes a new instance of the class for each test, so the engine's logged errors and the folder
 * start empty every time. The CVS test needs a cvs program on the PATH.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using EPiServer.Build.Tasks;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Xunit;

namespace EPiServer.Build.Tests
{
	public class PathTaskTests
	{
		/// <summary>
		/// Collects the errors and messages the tasks log, so a test can check them with Single or
		/// Contains.
		/// </summary>
		private TestEngine engine = new TestEngine();
		private string dir = TestFiles.NewFolder();

		[Fact]
		public void BuildSqlScriptJoinsThePartsInOrder()
		{
			Directory.CreateDirectory(Path.Combine(dir, "src/schema"));
			File.WriteAllBytes(Path.Combine(dir, "src/schema/sql_tables.sql"), new byte[] { (byte)'-', (byte)'-', (byte)' ', 0xE9 });
			TestFiles.Write(dir, "src/schema/sql_empty_data.sql", "-- data \u00e5");
			TestFiles.Write(dir, "src/schema/sql_constraints.sql", "-- constraints");
			TestFiles.Write(dir, "src/schema/sql_indexes.sql", "-- indexes");
			TestFiles.Write(dir, "src/schema/sql_misc.sql", "-- misc");
			// This part sits in the target folder, not under src, so the task reads the procedures
			// part from TargetPath.
			TestFiles.Write(dir, "out/sql_proc.sql", "-- proc");
			BuildSqlScript task = new BuildSqlScript { BuildEngine = engine, SourcePath = Path.Combine(dir, "src"), TargetPath = Path.Combine(dir, "out"), DatabaseVersion = "7" };

			Assert.True(task.Execute());
			string script = File.ReadAllText(Path.Combine(dir, "out/EPiServerNET.sql"));
			// The DatabaseVersion value of 7 must show up in the version check inside the script's
			// header.
			Assert.Contains("---\t\t\t\tif (@ver = 7)", script);
			// Fixes the join order: the settings header, then tables, empty data, constraints,
			// indexes, misc and last proc, each ending in a newline.
			Assert.EndsWith("--- </settings>\n-- \u00e9\n-- data \u00e5\n-- constraints\n-- indexes\n-- misc\n-- proc\n", script);
		}

		[Fact]
		public void GetDatabaseVersionReadsTheReturnValue()
		{
			// The procedure lies in a subfolder of SourcePath, so the task has to look below that
			// folder to find it.
			string procedure = TestFiles.Write(dir, "proc/sp_DatabaseVersion.sql", "CREATE PROCEDURE dbo.sp_DatabaseVersion\nAS\n  RETURN 7052\n");
			GetDatabaseVersion task = new GetDatabaseVersion { BuildEngine = engine, SourcePath = dir };
			Assert.True(task.Execute());
			Assert.Equal(7052, task.DatabaseVersion);

			// With the RETURN line removed, the same task object must now fail.
			File.WriteAllText(procedure, "CREATE PROCEDURE dbo.sp_DatabaseVersion\nAS\n");
			Assert.False(task.Execute());
		}

		[Fact]
		public void ProjectTemplateGeneratorListsRelativeItems()
		{
			string page = TestFiles.Write(dir, "site/Pages/Start.aspx", "");
			string code = TestFiles.Write(dir, "site/Code.cs", "");
			ProjectTemplateGenerator task = new ProjectTemplateGenerator { BuildEngine = engine, BaseDirectory = Path.Combine(dir, "site"), TargetFile = Path.Combine(dir, "site.vstemplate"),
				ReplaceExtensions = ".aspx", Files = new[] { new TaskItem(page), new TaskItem(code) }, WizardAssembly = "Wizard", WizardClass = "Wizard.Site", WizardData = "<SiteName>Alloy</SiteName>" };

			Assert.True(task.Execute());
			XmlDocument template = new XmlDocument();
			template.Load(task.TargetFile);
			XmlNodeList items = template.GetElementsByTagName("ProjectItem");
			Assert.Equal("Pages/Start.aspx", items[0].InnerText);
			Assert.Equal("true", ((XmlElement)items[0]).GetAttribute("ReplaceParameters"));
			Assert.Equal("Code.cs", items[1].InnerText);
			Assert.False(((XmlElement)items[1]).HasAttribute("ReplaceParameters"));
			XmlNode wizardData = template.DocumentElement.LastChild;
			Assert.Equal("WizardData", wizardData.Name);
			Assert.Equal("Alloy", wizardData["SiteName"].InnerText);

			// A trailing separator on BaseDirectory must not change how the relative paths are
			// cut.
			task.BaseDirectory += Path.DirectorySeparatorChar;
			Assert.True(task.Execute());

			// A file outside BaseDirectory makes the run fail. Single shows it is the only error
			// logged across all three runs.
			task.Files = new[] { new TaskItem(TestFiles.Write(dir, "other/Outside.cs", "")) };
			Assert.False(task.Execute());
			Assert.Contains("is not a subpath", engine.Errors.Single());
		}

		[Fact]
		public void RelocateCssRewritesUrlsRelativeToTheDestination()
		{
			// The relative url climbs out of the css folder, and the empty url() checks that the
			// task copes with no path at all.
			string css = TestFiles.Write(dir, "css/site.css", "body { background: url('../img/a.png'); } p { background: url(); }");
			RelocateCss task = new RelocateCss { BuildEngine = engine, Destination = dir, Prefix = "p", CssFiles = new[] { new TaskItem(css) } };

			Assert.True(task.Execute());
			// The new file name joins Prefix, 0 and the original file name with hyphens, and it
			// lands in Destination.
			Assert.Equal(Path.Combine(dir, "p-0-site.css"), task.RelocatedCssFiles.Single().ItemSpec);
			// Destination is the parent of css, so '../img/a.png' becomes 'img/a.png', while url()
			// is written back unchanged.
			Assert.Equal("body { background: url('img/a.png'); } p { background: url(); }", File.ReadAllText(Path.Combine(dir, "p-0-site.css")));
		}

		[Fact]
		public void AppendToWixFragmentNestsDirectoriesFromRecursiveDir()
		{
			// RecursiveDir "sub/dir/" should nest a Directory named sub and inside it one named
			// dir, and both files share them. c.txt has no RecursiveDir and goes straight under
			// the DirectoryRef.
			AppendToWixFragment task = new AppendToWixFragment { BuildEngine = engine, Discriminator = "d", FragmentPrefix = "f", FragmentFile = Path.Combine(dir, "files.wxs"),
				FileSource = "files", DirectoryRef = "INSTALLDIR", ComponentGroupId = "Files", FilesToAppend = new ITaskItem[] {
					new TaskItem("files/sub/dir/a.txt", new Dictionary<string, string> { { "RecursiveDir", "sub/dir/" } }),
					new TaskItem("files/sub/dir/b.txt", new Dictionary<string, string> { { "RecursiveDir", "sub/dir/" } }),
					new TaskItem("files/c.txt") } };

			Assert.True(task.Execute());
			XmlDocument fragment = new XmlDocument();
			fragment.Load(task.FragmentFile);
			XmlNamespaceManager ns = new XmlNamespaceManager(fragment.NameTable);
			// The WiX output is in the WiX 2006 schema namespace, so every XPath step needs the w
			// prefix.
			ns.AddNamespace("w", "http://schemas.microsoft.com/wix/2006/wi");
			XmlNodeList files = fragment.SelectNodes("//w:DirectoryRef[@Id='INSTALLDIR']/w:Directory[@Name='sub']/w:Directory[@Name='dir']/w:Component/w:File/@Name", ns);
			Assert.Equal(new[] { "a.txt", "b.txt" }, files.Cast<XmlNode>().Select(n => n.Value));
			Assert.Single(fragment.SelectNodes("//w:DirectoryRef/w:Component/w:File[@Name='c.txt']", ns).Cast<XmlNode>());
			// Every component must be listed in the ComponentGroup, with the same ids in the same
			// order.
			Assert.Equal(fragment.SelectNodes("//w:Component/@Id", ns).Cast<XmlNode>().Select(n => n.Value),
				fragment.SelectNodes("//w:ComponentGroup[@Id='Files']/w:ComponentRef/@Id", ns).Cast<XmlNode>().Select(n => n.Value));
		}

		[Fact]
		public void GetPathDifferenceGivesTheTail()
		{
			// Path2 ends in a separator, yet the difference comes back as plain "b".
			GetPathDifference task = new GetPathDifference { BuildEngine = engine, Path1 = Path.Combine(dir, "a"), Path2 = Path.Combine(dir, "a", "b") + Path.DirectorySeparatorChar };
			Assert.True(task.Execute());
			Assert.Equal("b", task.PathDifference);
		}

		[Fact]
		public void ChangeLogWritesTheCvsHistory()
		{
			string repository = Path.Combine(dir, "repo");
			// Builds a local CVS repository from scratch. Run throws if cvs exits with an error.
			TestFiles.Run("cvs", "-d " + repository + " init");
			TestFiles.Write(dir, "import/a.txt", "one\n");
			TestFiles.Run("cvs", "-d " + repository + " import -m start mod vendor first", Path.Combine(dir, "import"));
			TestFiles.Write(dir, "import2/b.txt", "b\n");
			TestFiles.Run("cvs", "-d " + repository + " import -m start mod2 vendor first", Path.Combine(dir, "import2"));
			Directory.CreateDirectory(Path.Combine(dir, "work"));
			// Two modules are checked out so the task has to write a separate set of files for
			// each one.
			TestFiles.Run("cvs", "-d " + repository + " checkout mod mod2", Path.Combine(dir, "work"));
			string module = Path.Combine(dir, "work", "mod");
			File.AppendAllText(Path.Combine(module, "a.txt"), "two\n");
			TestFiles.Run("cvs", "commit -m \"Fixed the header\" a.txt", module);
			File.AppendAllText(Path.Combine(module, "a.txt"), "three\n");
			TestFiles.Run("cvs", "commit -m \"Tuned the footer /*ticket 12*/\" a.txt", module);

			// Runs the task twice, once with RootPath at the working copy and once with null. Each
			// run writes into its own output folder so the asserts read fresh files.
			foreach (string rootPath in new[] { Path.Combine(dir, "work"), null })
			{
				string output = Path.Combine(dir, "out" + (rootPath == null ? "-checkout" : ""));
				Directory.CreateDirectory(output);
				// ToDate is set a minute ahead so the commits made just above fall inside the
				// range. The file names given are used per module with the module name in front,
				// for example mod_log.xml.
				Tasks.ChangeLog.ChangeLog task = new Tasks.ChangeLog.ChangeLog { BuildEngine = engine, CvsClient = "cvs", CvsRoot = repository, ModuleNames = new[] { new TaskItem("mod"), new TaskItem("mod2") },
					RootPath = rootPath, ToDate = DateTime.Now.AddMinutes(1), XmlFile = Path.Combine(output, "log.xml"), HtmlFile = Path.Combine(output, "log.html"), DetailedHtmlFile = Path.Combine(output, "detail.html") };

				Assert.True(task.Execute());
				XmlDocument xml = new XmlDocument();
				xml.Load(Path.Combine(output, "mod_log.xml"));
				// Leaving out the import revisions keeps only the two commits, newest first.
				Assert.Equal(new[] { "a.txt 1.3", "a.txt 1.2" }, xml.SelectNodes("/CvsLogData/ChangeLogFile[FileRevision!='1.1' and FileRevision!='1.1.1.1']").Cast<XmlNode>()
					.Select(n => n["FileName"].InnerText + " " + n["FileRevision"].InnerText));
				Assert.Equal("\nfirst: 1.1.1.1\nvendor: 1.1.1", xml.SelectSingleNode("/CvsLogData/RawLog/SymbolicNames").InnerText);
				xml.Load(Path.Combine(output, "mod2_log.xml"));
				Assert.Equal("b.txt", xml.SelectSingleNode("/CvsLogData/ChangeLogFile/FileName").InnerText);
				string html = File.ReadAllText(Path.Combine(output, "mod_log.html"));
				Assert.Contains("<h2>Change log for mod</h2>", html);
				Assert.Contains("<td>Fixed the header</td>", html);
				Assert.Contains("<td>Tuned the footer </td>", html);
				Assert.DoesNotContain("ticket 12", html);
				Assert.Contains("<td>Tuned the footer /*ticket 12*/</td>", File.ReadAllText(Path.Combine(output, "mod_detail.html")));
			}
		}
	}
}

/*
 * Runs the general-purpose build tasks one by one: nuspec editing, path and GUID helpers,
 * compression packages, version reading and bumping, line reading, text replacement, solution
 * generation and project group checks. Each test sets a task's inputs, calls Execute and checks
 * the output properties, the files written or what the TestEngine logged. The Item helper builds a
 * task item with metadata for the tasks that read RecursiveDir or custom metadata.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using EPiServer.Build.Tasks;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Xunit;

namespace EPiServer.Build.Tests
{
	public class TaskTests
	{
		private TestEngine engine = new TestEngine();
		private string dir = TestFiles.NewFolder();

		/// <summary>
		/// Expects the metadata as name and value pairs; a later pair with the same name overwrites
		/// an earlier one.
		/// </summary>
		private static ITaskItem Item(string spec, params string[] metadata)
		{
			Dictionary<string, string> values = new Dictionary<string, string>();
			for (int i = 0; i < metadata.Length; i += 2)
				values[metadata[i]] = metadata[i + 1];
			return new TaskItem(spec, values);
		}

		[Fact]
		public void AppendToNuspecAddsFileElements()
		{
			string template = TestFiles.Write(dir, "t.nuspec", "<package xmlns='http://schemas.microsoft.com/packaging/2010/07/nuspec.xsd'><metadata /></package>");
			string file = TestFiles.Write(dir, "bin/sub/a.dll", "x");
			AppendToNuspec task = new AppendToNuspec { BuildEngine = engine, NuspecTemplateFile = template, NuspecOutputFile = Path.Combine(dir, "out.nuspec"), TargetBasePath = "lib", FilesToAppend = new[] { Item(file, "RecursiveDir", "sub/") } };

			Assert.True(task.Execute());
			XmlDocument output = new XmlDocument();
			output.Load(task.NuspecOutputFile);
			XmlElement added = (XmlElement)output.GetElementsByTagName("file")[0];
			Assert.Equal("files", added.ParentNode.Name);
			Assert.Equal(file, added.GetAttribute("src"));
			// The target is TargetBasePath combined with RecursiveDir plus the file name: "lib"
			// and "sub/a.dll".
			Assert.Equal(Path.Combine("lib", "sub/a.dll"), added.GetAttribute("target"));

			// With no namespace on the template, the added elements must have none either, so they
			// follow the template's namespace.
			task.NuspecTemplateFile = TestFiles.Write(dir, "t.nuspec", "<package><metadata /></package>");
			Assert.True(task.Execute());
			output.Load(task.NuspecOutputFile);
			Assert.Equal(string.Empty, output.DocumentElement["files"]["file"].NamespaceURI);
		}

		[Fact]
		public void CleanPathGivesTheAbsolutePath()
		{
			CleanPath task = new CleanPath { BuildEngine = engine, InputPath = "a/../b" };
			Assert.True(task.Execute());
			// "a/../b" collapses to "b" and is made absolute against the current directory.
			Assert.Equal(Path.Combine(Directory.GetCurrentDirectory(), "b"), task.OutputPath);
		}

		[Fact]
		public void DebugItemLogsSpecAndMetadata()
		{
			DebugItem task = new DebugItem { BuildEngine = engine, ItemGroup = new[] { Item("thing.txt", "Color", "red") } };
			Assert.True(task.Execute());
			Assert.Contains("thing.txt", engine.Messages);
			// Each metadata entry is logged on its own line, indented by ten spaces.
			Assert.Contains("          Color: red", engine.Messages);
		}

		[Fact]
		public void GetCompressionPackagesBatchesImportsAndOverlays()
		{
			TestFiles.Write(dir, "css/a.css", "a");
			TestFiles.Write(dir, "css/b.css", "b");
			TestFiles.Write(dir, "css/a-dark.css", "dark");
			string packages = TestFiles.Write(dir, "packages.xml", "<packages><css name='site' overlays='-dark'><import url='css/a.css' /><import url='css/b.css' /></css></packages>");
			// BatchSize 2 caps how many files go in one batch within a package.
			GetCompressionPackages task = new GetCompressionPackages { BuildEngine = engine, BatchSize = 2, PackageType = "css", PackageFile = packages, BasePath = dir };

			Assert.True(task.Execute());
			// The site package holds a.css and b.css in batch 1. For site-dark, a-dark.css follows
			// a.css because it exists, while b.css has no -dark file, so it stays alone. That
			// package's third item, b.css, spills into batch 2.
			Assert.Equal(new[] { "site/css/a.css/1", "site/css/b.css/1", "site-dark/css/a.css/1", "site-dark/css/a-dark.css/1", "site-dark/css/b.css/2" },
				task.Packages.Select(p => p.GetMetadata("PackageName") + "/" + p.GetMetadata("Url") + "/" + p.GetMetadata("Batch")));
			// The item spec is the full path of the overlay file under BasePath.
			Assert.Equal(Path.Combine(dir, "css", "a-dark.css"), task.Packages[3].ItemSpec);

			File.Delete(Path.Combine(dir, "css/b.css"));
			// A missing import makes the run fail with one error naming that import.
			Assert.False(task.Execute());
			Assert.Contains("css/b.css", engine.Errors.Single());
		}

		[Fact]
		public void GetDeterministicGuidDependsOnPrefixAndInput()
		{
			GetDeterministicGuid task = new GetDeterministicGuid { BuildEngine = engine, Input = "Example", Uppercase = true };
			Assert.True(task.Execute());
			// With no Prefix the same input always gives this GUID, in uppercase because of
			// Uppercase.
			Assert.Equal("FD966473-9469-C92C-864B-DF1636B9CAC4", task.Output);

			task.Prefix = "Other";
			task.Uppercase = false;
			Assert.True(task.Execute());
			// Adding a Prefix changes the GUID, not just its case.
			Assert.NotEqual("fd966473-9469-c92c-864b-df1636b9cac4", task.Output);
			Assert.Equal(task.Output.ToLowerInvariant(), task.Output);
		}

		[Fact]
		public void GetGuidGivesANewUppercaseGuid()
		{
			GetGuid task = new GetGuid { BuildEngine = engine, Uppercase = true };
			Assert.True(task.Execute());
			Assert.Equal(task.Output.ToUpperInvariant(), task.Output);
			Assert.NotEqual(Guid.Empty, Guid.Parse(task.Output));
		}

		[Fact]
		public void GetLatestDropDirectoryTakesTheNewestFolder()
		{
			Directory.CreateDirectory(Path.Combine(dir, "b-older"));
			// The pause gives the two folders different creation times. "a-newer" sorts first by
			// name, so the task must choose by time, not by name.
			System.Threading.Thread.Sleep(50);
			Directory.CreateDirectory(Path.Combine(dir, "a-newer"));
			GetLatestDropDirectory task = new GetLatestDropDirectory { BuildEngine = engine, BuildTypeDirectory = dir };
			Assert.True(task.Execute());
			Assert.Equal(Path.Combine(dir, "a-newer"), task.LatestDropDirectory);
		}

		[Fact]
		public void GetTempPathGivesTheTemporaryFolder()
		{
			GetTempPath task = new GetTempPath { BuildEngine = engine };
			Assert.True(task.Execute());
			Assert.Equal(Path.GetTempPath(), task.TempPath);
		}

		[Fact]
		public void GetVersionReadsCSharpFilesAndAssemblies()
		{
			string source = "using System.Reflection;\n[assembly: AssemblyVersion(\"3.1.4.1\")]\n[assembly: AssemblyFileVersion(\"5.9.2.6\")]\n";
			GetVersion task = new GetVersion { BuildEngine = engine, FilePath = TestFiles.Write(dir, "AssemblyInfo.cs", source) };
			Assert.True(task.Execute());
			Assert.Equal("3.1.4.1", task.VersionString);
			// FileVersion switches the task from AssemblyVersion to AssemblyFileVersion.
			task.FileVersion = true;
			Assert.True(task.Execute());
			Assert.Equal("5.9.2.6", task.VersionString);

			task = new GetVersion { BuildEngine = engine, FilePath = TestFiles.Compile(dir, "Versioned", source) };
			Assert.True(task.Execute());
			// For a compiled assembly the four parts are also given as numbers.
			Assert.Equal(new[] { 3, 1, 4, 1 }, new[] { task.Major, task.Minor, task.Build, task.Revision });
			task.FileVersion = true;
			// On an assembly, asking for the file version makes the run fail.
			Assert.False(task.Execute());
		}

		[Fact]
		public void NewVersionCountsDaysAndRevisions()
		{
			NewVersion task = new NewVersion { BuildEngine = engine, Major = 1, Minor = 2, Build = 3, Revision = 5, LastReleaseDate = DateTime.Today.AddDays(-10) };
			Assert.True(task.Execute());
			// Ten days since LastReleaseDate gives Build 10. The build number changed, so Revision
			// starts again at 0.
			Assert.Equal(10, task.Build);
			Assert.Equal(0, task.Revision);
			Assert.True(task.Execute());
			Assert.Equal(10, task.Build);
			// The build number stays 10 on the second run, so only the revision goes up and the
			// new number is logged.
			Assert.Equal(1, task.Revision);
			Assert.Equal("New Revision 1", engine.Messages.Last());

			task = new NewVersion { BuildEngine = engine, Major = 1, Minor = 2, Build = 7, Revision = 2 };
			Assert.True(task.Execute());
			Assert.Equal(7, task.Build);
			// With no LastReleaseDate the build stays 7 and only the revision rises, from 2 to 3.
			Assert.Equal(3, task.Revision);
		}

		[Fact]
		public void ReadFormattedLinesFromFileKeepsSpacesAndBlankLines()
		{
			string file = TestFiles.Write(dir, "lines.txt", "  indented  \n\nlast");
			ReadFormattedLinesFromFile task = new ReadFormattedLinesFromFile { BuildEngine = engine, File = new TaskItem(file) };
			Assert.True(task.Execute());
			// The empty middle line comes back as a single space, and the spaces around "indented"
			// are kept.
			Assert.Equal(new[] { "  indented  ", " ", "last" }, task.Lines.Select(l => l.ItemSpec));
		}

		[Fact]
		public void ReplaceInFileWritesTheReplacedCopy()
		{
			string file = TestFiles.Write(dir, "in.txt", "Hello NAME\nfrom PLACE\n");
			// Each pair is split at its first '=', so PLACE becomes "x=y", and the trailing ';'
			// adds no pair. The out folder does not exist yet, so the task creates it.
			ReplaceInFile task = new ReplaceInFile { BuildEngine = engine, File = file, TargetFile = Path.Combine(dir, "out/out.txt"), Replace = "NAME=World;PLACE=x=y;" };
			Assert.True(task.Execute());
			Assert.Equal("Hello World\nfrom x=y\n", File.ReadAllText(task.TargetFile));
			// Each changed line is logged with "Modified: " in front.
			Assert.Contains("Modified: Hello World", engine.Messages);
		}

		[Fact]
		public void SetVersionRewritesTheVersionAttribute()
		{
			string file = TestFiles.Write(dir, "AssemblyInfo.cs", "using System.Reflection;\n[assembly: AssemblyVersion(\"1.0.0.0\")]\n");
			SetVersion task = new SetVersion { BuildEngine = engine, Files = new[] { new TaskItem(file) }, Major = 2, Minor = 3, Build = 4, Revision = 5 };
			Assert.True(task.Execute());
			// The file is rewritten in place, and only the version string changes.
			Assert.Equal("using System.Reflection;\n[assembly: AssemblyVersion(\"2.3.4.5\")]\n", File.ReadAllText(file));
		}

		[Fact]
		public void SolutionGeneratorListsProjectsAndDependencies()
		{
			string a = TestFiles.Write(dir, "A/A.csproj", "<Project><PropertyGroup><ProjectGuid>{AAAAAAAA-0000-0000-0000-000000000000}</ProjectGuid><AssemblyName>A</AssemblyName></PropertyGroup></Project>");
			// B references A by assembly name, so the solution must list A as a dependency of B,
			// while System matches no project and is left out.
			string b = TestFiles.Write(dir, "B/B.csproj", "<Project><PropertyGroup><ProjectGuid>{BBBBBBBB-0000-0000-0000-000000000000}</ProjectGuid><AssemblyName>B</AssemblyName></PropertyGroup><ItemGroup><Reference Include=\"A\" /><Reference Include=\"System\" /></ItemGroup></Project>");
			Tasks.SolutionGenerator.SolutionGenerator task = new Tasks.SolutionGenerator.SolutionGenerator { BuildEngine = engine, ProjectFiles = new[] { new TaskItem(a), new TaskItem(b) }, SolutionFile = Path.Combine(dir, "All.sln") };

			Assert.True(task.Execute());
			string solution = File.ReadAllText(task.SolutionFile);
			// FAE04EC0-301F-11D3-BF4B-00C04F79EFBC is the C# project type GUID, and newlines are
			// normalized so the check works on any platform.
			Assert.Contains("Project(\"{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}\") = \"A\", \"" + a + "\", \"{AAAAAAAA-0000-0000-0000-000000000000}\"\r\nEndProject", solution.Replace(Environment.NewLine, "\r\n"));
			Assert.Contains("= \"B\", \"" + b + "\", \"{BBBBBBBB-0000-0000-0000-000000000000}\"", solution);
			Assert.Contains("\t\t{AAAAAAAA-0000-0000-0000-000000000000} = {AAAAAAAA-0000-0000-0000-000000000000}", solution);
			Assert.Contains("{BBBBBBBB-0000-0000-0000-000000000000}.Release|Any CPU.Build.0 = Release|Any CPU", solution);
		}

		[Fact]
		public void ValidateProjectItemGroupFailsForAProjectOutsideTheGroup()
		{
			ValidateProjectItemGroup task = new ValidateProjectItemGroup { BuildEngine = engine, RootPath = dir, ProjectItemGroup = new[] { new TaskItem("A") },
				ProjectFiles = new[] { new TaskItem(Path.Combine(dir, "A/A.csproj")) } };
			Assert.True(task.Execute());
			task.ProjectItemGroup = new[] { new TaskItem("A" + Path.DirectorySeparatorChar) };
			// A trailing separator on a group entry still matches the A folder.
			Assert.True(task.Execute());

			task.ProjectFiles = new[] { new TaskItem(Path.Combine(dir, "A/A.csproj")), new TaskItem(Path.Combine(dir, "A/sub/B.csproj")) };
			// B.csproj lies below A but not in a listed folder itself, so it is rejected even
			// though A is in the group.
			Assert.False(task.Execute());
			Assert.Contains("A/sub/B.csproj", engine.Errors.Single());
		}
	}
}

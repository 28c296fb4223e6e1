/*
 * Compiles two versions of a small library named Lib into separate folders and runs the
 * GetAPIChanges task on them. Each test then checks what the task sent to the test build engine as
 * errors and messages, and what it wrote to its output file.
 */
using System.Collections.Generic;
using System.IO;
using EPiServer.Build.Tasks;
using Microsoft.Build.Utilities;
using Xunit;

namespace EPiServer.Build.Tests
{
	public class ApiChangesTests
	{
		/// <summary>
		/// xUnit creates a new instance of the class for each test, so every test gets its own
		/// engine and a fresh folder for both compiled versions.
		/// </summary>
		private TestEngine engine = new TestEngine();
		private string dir = TestFiles.NewFolder();

		private GetAPIChanges Compare()
		{
			string oldVersion = TestFiles.Compile(Path.Combine(dir, "v1"), "Lib", @"[assembly: System.Reflection.AssemblyVersion(""1.0.0.0"")]
namespace Lib {
	public class Calc { public int Add(int a, int b) { return a + b; } public int Sub(int a, int b) { return a - b; } public int Old() { return 0; } }
	public class Gone { public void Work() { } }
}");
			// Compared with v1, v2 drops Calc.Sub and the whole class Gone, adds Calc.Mul, and
			// adds an internal Hidden that no test expects in the report.
			string newVersion = TestFiles.Compile(Path.Combine(dir, "v2"), "Lib", @"[assembly: System.Reflection.AssemblyVersion(""2.0.0.0"")]
namespace Lib {
	public class Calc { public int Add(int a, int b) { return a + b; } public int Mul(int a, int b) { return a * b; } public int Old() { return 0; } internal int Hidden() { return 0; } }
}");
			return new GetAPIChanges { BuildEngine = engine, OldVersionPath = oldVersion, NewVersionPath = newVersion };
		}

		[Fact]
		public void GetAPIChangesReportsRemovalsAndWritesTheOutputFile()
		{
			GetAPIChanges task = Compare();
			task.OutputFile = Path.Combine(dir, "changes.txt");
			Assert.True(task.Execute());
			// With the default settings only removals appear, sent as errors, yet Execute still
			// returns true. The closing empty string means the file ends with a blank line.
			Assert.Equal(new[] { "Removed: public method System.Int32 Lib.Calc.Sub(System.Int32, System.Int32)", "Removed: public class Lib.Gone" }, engine.Errors);
			Assert.Equal(new[] {
				"Listing differences in public APIs for Lib between version 1.0.0.0 and 2.0.0.0",
				"Removed: public method System.Int32 Lib.Calc.Sub(System.Int32, System.Int32)",
				"Removed: public class Lib.Gone",
				"Changes found: 2 removed, 0 added, 0 ignored, 2 in total.",
				"" }, File.ReadAllLines(task.OutputFile));
		}

		[Fact]
		public void GetAPIChangesShowsAddedIgnoredAndImplicitChanges()
		{
			GetAPIChanges task = Compare();
			task.ShowAdded = true;
			task.IgnoreImplicitChanges = false;
			task.IgnoreAPIs = new[] { new TaskItem("Lib.Calc", new Dictionary<string, string> { { "Member", "public method System.Int32 Lib.Calc.Sub(System.Int32, System.Int32); other" } }) };
			Assert.True(task.Execute());
			Assert.Contains("Added: public method System.Int32 Lib.Calc.Mul(System.Int32, System.Int32)", engine.Messages);
			Assert.Contains("Ignored: public method System.Int32 Lib.Calc.Sub(System.Int32, System.Int32)", engine.Messages);
			Assert.Contains("Removed: public method System.Void Lib.Gone.Work()", engine.Errors);
			// The three removals are Gone, its Work method and, going by the count, its
			// compiler-made constructor. Sub counts as ignored because it matches one entry of the
			// semicolon-separated Member list, while the entry "other" matches nothing.
			Assert.Contains("Changes found: 3 removed, 1 added, 1 ignored, 5 in total.", engine.Messages);
		}
	}
}

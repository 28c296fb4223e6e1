/*
 * Runs the TFS tasks against an XML file whose file URI is given as the server address. The
 * constructor writes that file with two build definitions, four builds in mixed order and
 * statuses, and two workspace mappings, and each task reads it. QueueBuild also writes a queued
 * element back into it. FindDropLocation picks a build from the filters, QueueBuild combines the
 * definition's process parameters with new arguments, and GetTFBranch maps a local path or a
 * property file to a branch name.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using EPiServer.Build.Tasks;
using EPiServer.Build.TfsTasks;
using Xunit;

namespace EPiServer.Build.Tests
{
	public class TfsTests
	{
		private TestEngine engine = new TestEngine();
		private string dir = TestFiles.NewFolder();
		private string store;
		private string server;

		public TfsTests()
		{
			// The builds are written out of id order, so the task must sort them by themselves and
			// not rely on where they appear in the file.
			store = TestFiles.Write(dir, "tfs.xml", @"<tfs>
  <project name='Site'>
    <definition name='Site-Main' controller='Controller1' processParameters=""&lt;ProcessParameters&gt;&lt;Parameter Name='MSBuildArguments'&gt;/p:A=1&lt;/Parameter&gt;&lt;Parameter Name='Verbosity'&gt;Normal&lt;/Parameter&gt;&lt;/ProcessParameters&gt;"" />
    <definition name='Site-Dev' controller='Controller2' />
    <build id='1' definition='Site-Main' number='Main_1' status='Succeeded' finished='2026-12-01T10:00:00' drop='/drops/Main_1' />
    <build id='3' definition='Site-Main' number='Main_3' status='Failed' finished='2026-12-03T10:00:00' drop='/drops/Main_3' />
    <build id='2' definition='Site-Main' number='Main_2' status='PartiallySucceeded' finished='2026-12-02T10:00:00' drop='/drops/Main_2' />
    <build id='4' definition='Site-Dev' number='Dev_1' status='Failed' finished='2026-12-04T10:00:00' drop='/drops/Dev_1' />
  </project>
  <workspace local='" + dir + @"/src' server='$/Archive/Branch' />
  <workspace local='" + dir + @"/src/site' server='$/Archive/Branch/Site/1.0.0' />
</tfs>");
			server = new Uri(store).AbsoluteUri;
		}

		private FindDropLocation Find(string definition, string number)
		{
			return new FindDropLocation { BuildEngine = engine, TeamFoundationServer = server, TeamProjectName = "Site", BuildDefinitionNameFilter = definition, BuildNumberFilter = number };
		}

		[Fact]
		public void FindDropLocationFindsTheNewestMatchingBuild()
		{
			FindDropLocation task = Find(null, null);
			Assert.True(task.Execute());
			// With no filters, the newest build of any definition wins, here Dev_1 with id 4, and
			// its URI is built from that id.
			Assert.Equal(new[] { "/drops/Dev_1", "vstfs:///Build/Build/4", "Site-Dev", "Dev_1" }, new[] { task.DropLocation, task.BuildUri, task.BuildType, task.BuildNumber });

			task = Find("Site-Main", null);
			Assert.True(task.Execute());
			// Main_3 is newer but Failed, so the filter on Site-Main returns the partly successful
			// Main_2.
			Assert.Equal("/drops/Main_2", task.DropLocation);

			task = Find(null, "Main_1");
			Assert.True(task.Execute());
			// A build number alone is enough to find the build and its definition.
			Assert.Equal("Site-Main", task.BuildType);
			Assert.Equal("/drops/Main_1", task.DropLocation);

			task = Find("Site-Dev", null);
			// Site-Dev has only a failed build, so the task fails and leaves DropLocation null.
			Assert.False(task.Execute());
			Assert.Null(task.DropLocation);
		}

		[Fact]
		public void QueueBuildRecordsTheRequestWithNewArguments()
		{
			QueueBuild task = new QueueBuild { BuildEngine = engine, TeamFoundationServerUrl = server, TeamProject = "Site", BuildTypeName = "Site-Main", MSBuildArguments = "/p:B=2" };
			Assert.True(task.Execute());
			// The controller comes from the definition. The message shows the new MSBuild
			// arguments, not the stored /p:A=1.
			Assert.Contains("on build controller Controller1 with the following MSBuild arguments '/p:B=2'", engine.Messages.Single());

			XElement queued = XDocument.Load(store).Descendants("queued").Single();
			Assert.Equal("Site-Main", (string)queued.Attribute("definition"));
			Assert.Equal("Controller1", (string)queued.Attribute("controller"));
			// MSBuildArguments is replaced while Verbosity is copied over from the definition's
			// stored parameters.
			Assert.Equal(new[] { "MSBuildArguments=/p:B=2", "Verbosity=Normal" },
				XElement.Parse((string)queued.Attribute("processParameters")).Elements().Select(p => (string)p.Attribute("Name") + "=" + p.Value).OrderBy(p => p));
		}

		[Fact]
		public void GetTFBranchResolvesTheBranchElement()
		{
			// With server path $/Archive/Branch/Site/1.0.0, index 3 gives Branch, -1 gives Site
			// and 0 gives the last element, 1.0.0.
			foreach (var expected in new[] { Tuple.Create(3, "Branch"), Tuple.Create(-1, "Site"), Tuple.Create(0, "1.0.0") })
			{
				GetTFBranch task = new GetTFBranch { BuildEngine = engine, ServerName = server, BranchLocalPath = Path.Combine(dir, "src", "site"), BranchElementIndex = expected.Item1 };
				Assert.True(task.Execute());
				Assert.Equal(expected.Item2, task.BranchName);
			}

			// dir/src maps to the shorter $/Archive/Branch, and -3 on that path is out of range,
			// so the run fails.
			GetTFBranch outOfRange = new GetTFBranch { BuildEngine = engine, ServerName = server, BranchLocalPath = Path.Combine(dir, "src"), BranchElementIndex = -3 };
			Assert.False(outOfRange.Execute());

			// With PropertyFile the branch comes from the "Server path :" line in the file, and no
			// server is needed.
			GetTFBranch fromFile = new GetTFBranch { BuildEngine = engine, PropertyFile = TestFiles.Write(dir, "props.txt", "Local path : /src\n  Server path : $/Archive/Branch/CMS\n") };
			Assert.True(fromFile.Execute());
			Assert.Equal("CMS", fromFile.BranchName);
		}
	}
}

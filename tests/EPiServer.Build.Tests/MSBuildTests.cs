/*
 * Runs dotnet msbuild on a project that imports the tasks' targets file from the test output
 * folder and calls four tasks: GetDeterministicGuid, AppendToWixFragment, GetTFBranch and
 * GetAPIChanges. The test then checks their results in the build log and in the written WiX
 * fragment.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace EPiServer.Build.Tests
{
	public class MSBuildTests
	{
		[Fact]
		public void MSBuildFindsAndRunsTheTasks()
		{
			string dir = TestFiles.NewFolder();
			TestFiles.Write(dir, "files/sub/a.txt", "a");
			string assembly = TestFiles.Compile(dir, "Lib", "public class A { public void B() { } }");
			// GetTFBranch reads the server path from this property file, and the branch hash is
			// derived from it.
			TestFiles.Write(dir, "props.txt", "Server path : $/Archive/Branch/CMS\n");
			string project = TestFiles.Write(dir, "test.proj", @"<Project DefaultTargets='Run'>
  <Import Project='" + AppContext.BaseDirectory + @"EPiServer.Build.Tasks.targets' />
  <ItemGroup><Files Include='files/**/*.txt' /></ItemGroup>
  <Target Name='Run'>
    <GetDeterministicGuid Input='Example' Uppercase='true'><Output TaskParameter='Output' PropertyName='Guid' /></GetDeterministicGuid>
    <Message Importance='high' Text='Guid=$(Guid)' />
    <AppendToWixFragment Discriminator='d' FragmentPrefix='f' FragmentFile='files.wxs' FileSource='files' DirectoryRef='INSTALLDIR' ComponentGroupId='Files' FilesToAppend='@(Files)' />
    <GetTFBranch PropertyFile='props.txt'><Output TaskParameter='BranchNameHash' PropertyName='Hash' /></GetTFBranch>
    <Message Importance='high' Text='Hash=$(Hash)' />
    <GetAPIChanges OldVersionPath='" + assembly + "' NewVersionPath='" + assembly + @"' />
  </Target>
</Project>");

			string output = TestFiles.Run("dotnet", "msbuild -nologo -v:n \"" + project + "\"", dir);
			Assert.Contains("Guid=FD966473-9469-C92C-864B-DF1636B9CAC4", output);
			Assert.Contains("Changes found: 0 removed, 0 added, 0 ignored, 0 in total.", output);
			Assert.Contains("<Directory Name=\"sub\"", File.ReadAllText(Path.Combine(dir, "files.wxs")));

			// A second, separate build has to print the same branch hash. Match.Value is empty
			// when no match is found, so the NotEqual check proves the hash was printed at all.
			string again = TestFiles.Run("dotnet", "msbuild -nologo -v:n \"" + project + "\"", dir);
			string hash = Regex.Match(output, "Hash=\\d+").Value;
			Assert.NotEqual("", hash);
			Assert.Equal(hash, Regex.Match(again, "Hash=\\d+").Value);
		}
	}
}

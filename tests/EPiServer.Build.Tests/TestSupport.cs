using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Build.Framework;

namespace EPiServer.Build.Tests
{
	/// <summary>
	/// Takes the place of MSBuild's engine for a task run in a test, and records what it logs.
	/// </summary>
	public class TestEngine : IBuildEngine
	{
		public List<string> Errors = new List<string>();
		public List<string> Messages = new List<string>();

		static TestEngine()
		{
			// MSBuild registers the code pages in its host; a task run here needs the same.
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		}

		public void LogErrorEvent(BuildErrorEventArgs e) { Errors.Add(e.Message); }
		public void LogWarningEvent(BuildWarningEventArgs e) { Messages.Add(e.Message); }
		public void LogMessageEvent(BuildMessageEventArgs e) { Messages.Add(e.Message); }
		public void LogCustomEvent(CustomBuildEventArgs e) { }
		public bool BuildProjectFile(string projectFileName, string[] targetNames, IDictionary globalProperties, IDictionary targetOutputs) { throw new NotSupportedException(); }
		public bool ContinueOnError { get { return false; } }
		public int LineNumberOfTaskNode { get { return 0; } }
		public int ColumnNumberOfTaskNode { get { return 0; } }
		public string ProjectFileOfTaskNode { get { return "test.proj"; } }
	}

	/// <summary>
	/// Files, folders and programs for the tests.
	/// </summary>
	public static class TestFiles
	{
		public static string NewFolder()
		{
			string dir = Path.Combine(Path.GetTempPath(), "epibuild-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		public static string Write(string dir, string name, string text)
		{
			string path = Path.Combine(dir, name);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
			return path;
		}

		/// <summary>
		/// Runs a program and returns its output; a non-zero exit code throws.
		/// </summary>
		public static string Run(string fileName, string arguments, string workingDirectory = null, string home = null)
		{
			ProcessStartInfo info = new ProcessStartInfo(fileName, arguments);
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			info.WorkingDirectory = workingDirectory ?? Directory.GetCurrentDirectory();
			if (home != null)
				info.Environment["HOME"] = home;
			using (Process process = Process.Start(info))
			{
				string errors = null;
				process.ErrorDataReceived += (s, e) => errors += e.Data + "\n";
				process.BeginErrorReadLine();
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				if (process.ExitCode != 0)
					throw new InvalidOperationException(fileName + " " + arguments + " exited with " + process.ExitCode + ":\n" + output + errors);
				return output;
			}
		}

		/// <summary>
		/// Compiles a library with Mono's mcs and returns its path.
		/// </summary>
		public static string Compile(string dir, string name, string source, string options = "")
		{
			string dll = Path.Combine(dir, name + ".dll");
			Run("mcs", "-target:library -out:\"" + dll + "\" " + options + " \"" + Write(dir, name + ".cs", source) + "\"");
			return dll;
		}

		/// <summary>
		/// The repository's root folder.
		/// </summary>
		public static string Root()
		{
			string dir = AppContext.BaseDirectory;
			while (!Directory.Exists(Path.Combine(dir, "stubs")))
				dir = Path.GetDirectoryName(dir);
			return dir;
		}
	}
}

/*
 * Produces CVS change logs for a list of modules as an MSBuild task. For each module, Execute
 * first picks the HTML file names. CreateChangeLog then either uses the checkout under RootPath or
 * checks the module out into a fresh temp folder, runs "cvs log" for the FromDate to ToDate range
 * and parses the output into a CvsDataSet. CreateOutput turns that raw log into a change log and
 * writes the XML, schema and HTML outputs. The task reassigns its own HtmlFile, DetailedHtmlFile
 * and RootPath properties for each module, so later steps read the values set for the current
 * module.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace EPiServer.Build.Tasks.ChangeLog
{
	public class ChangeLog : Task
	{
		#region Fields

		private string _cvsClient = null;
		private string _cvsRoot = null;
		private ITaskItem[] _moduleNames = null;
		private string _xmlFile = null;
		private string _htmlFile = null;
		private string _detailedHtmlFile = null;
		private string _xmlSchema = null;
		/// <summary>
		/// Midnight at the start of the previous day, fixed when the task object is created, so by
		/// default the range runs from then until creation time.
		/// </summary>
		private DateTime _fromDate = DateTime.Now.Date.AddDays(-1);
		private DateTime _toDate = DateTime.Now;
		private string _logTemplate = null;
		private string _rootPath = null;
		private bool _allInOne = false;
		private bool _showBranches = false;
		private string _viewCvsUrl = null;

		#endregion

		#region Properties

		[Required]
		public string CvsClient { 
			get { return _cvsClient; }
			set { _cvsClient = value; }
		}

		[Required]
		public string CvsRoot { 
			get { return _cvsRoot; }
			set { _cvsRoot = value; }
		}

		[Required]
		public ITaskItem[] ModuleNames { 
			get { return _moduleNames; } 
			set { _moduleNames = value; }
		}

		public string XmlFile { 
			get { return _xmlFile; } 
			set { _xmlFile = value; }
		}

		public string HtmlFile { 
			get { return _htmlFile; } 
			set { _htmlFile = value; } 
		}

		public string DetailedHtmlFile { 
			get { return _detailedHtmlFile; } 
			set { _detailedHtmlFile = value; } 
		}

		public string XmlSchema { 
			get { return _xmlSchema; } 
			set { _xmlSchema = value; } 
		}

		public DateTime FromDate { 
			get { return _fromDate; } 
			set { _fromDate = value; } 
		}

		public DateTime ToDate { 
			get { return _toDate; } 
			set { _toDate = value; } 
		}

		public string LogTemplate { 
			get { return _logTemplate; } 
			set { _logTemplate = value; } 
		}

		public string RootPath { 
			get { return _rootPath; } 
			set { _rootPath = value; } 
		}

		public bool AllInOne { 
			get { return _allInOne; } 
			set { _allInOne = value; } 
		}

		public bool ShowBranches { 
			get { return _showBranches; } 
			set { _showBranches = value; } 
		}

		public string ViewCvsUrl { 
			get { return _viewCvsUrl; } 
			set { _viewCvsUrl = value; } 
		}

		#endregion

		#region Overrides

		public override bool Execute()
		{
			string htmlFile = this.HtmlFile;
			string detailedHtmlFile = this.DetailedHtmlFile;

			// ensure we only get a single changelog for all modules
			if (AllInOne)
			{
				// With AllInOne, CreateHtmlFile opens the HTML files for appending, so old copies
				// are removed once here before all modules add their sections.
				if (null != htmlFile)
					File.Delete(htmlFile);
				if (null != detailedHtmlFile)
					File.Delete(detailedHtmlFile);
			}

			foreach (ITaskItem item in this.ModuleNames)
			{
				string fullModuleName = item.ItemSpec;
				// Keeps only the last path segment, e.g. "src\\web" becomes "web"; a name without
				// a separator is used whole.
				string moduleName = fullModuleName.Substring(fullModuleName.LastIndexOf(Path.DirectorySeparatorChar) + 1);

				Log.LogMessage(MessageImportance.Low, "Building ChangeLog for module: {0}", moduleName);

				if (null != htmlFile)
				{
					// A path that contains a directory separator gets the module name as a prefix:
					// out\log.html for module "web" becomes out\web_log.html. A bare file name, or
					// AllInOne, keeps the same file for every module.
					if (-1 != htmlFile.IndexOf(Path.DirectorySeparatorChar) && !AllInOne)
						HtmlFile = ChangeLog.CreateChangeLogFileName(moduleName, htmlFile);
					else
						HtmlFile = htmlFile;
				}
				if (null != DetailedHtmlFile)
				{
					if (-1 != detailedHtmlFile.IndexOf(Path.DirectorySeparatorChar) && !AllInOne)
						DetailedHtmlFile = ChangeLog.CreateChangeLogFileName(moduleName, detailedHtmlFile);
					else
						DetailedHtmlFile = detailedHtmlFile;
				}

				// Each module gets a fresh data set, so one module's entries never reach another's
				// output. CreateOutput disposes it.
				CvsDataSet log = new CvsDataSet();

				// do the change log from CVS
				CreateChangeLog(log, moduleName);

				// output from the change log to different formats
				CreateOutput(moduleName, log, HtmlFile, DetailedHtmlFile);
			}

			return true;
		}

		#endregion

		#region private methods

		/// <summary>
		/// Puts moduleName and an underscore in front of the file name and keeps the directory,
		/// which FileInfo resolves to a full path.
		/// </summary>
		private static string CreateChangeLogFileName(string moduleName, string fileName)
		{
			FileInfo fi = new FileInfo(fileName);
			return Path.Combine(fi.DirectoryName, moduleName + "_" + fi.Name);
		}

		private void CreateChangeLog(CvsDataSet ds, string moduleName)
		{
			this.Log.LogMessage(MessageImportance.Low, "CreateChangeLog");

			string tempPath = null;

			// fetch module from CVS
			if (null == RootPath)
			{
				// Each module gets its own folder under the system temp folder, wiped first so files
				// from an earlier checkout don't leak into the log.
				tempPath = Path.Combine(Path.GetTempPath(), "NChangeLog_TEMP" + Path.DirectorySeparatorChar + moduleName + Path.DirectorySeparatorChar);

				if (Directory.Exists(tempPath))
				{
					this.Log.LogMessage(MessageImportance.Low, "CreateChangeLog::Removing directory {0}", tempPath);
					Directory.Delete(tempPath, true);
				}

				this.Log.LogMessage(MessageImportance.Low, "CreateChangeLog::Creating directory {0}", tempPath);
				Directory.CreateDirectory(tempPath);

				Process process = new Process();
				// Runs "-d <CvsRoot> checkout "<module>"" inside the temp folder, so the module
				// lands in a subfolder named after it, which is where the log step looks for it.
				process.StartInfo.Arguments = "-d " + this.CvsRoot + " checkout \"" + moduleName + "\"";
				process.StartInfo.FileName = this.CvsClient;
				process.StartInfo.CreateNoWindow = true;
				process.StartInfo.WorkingDirectory = tempPath;

				this.Log.LogMessage(MessageImportance.Low, "CreateChangeLog::Checking out module {0}", moduleName);
				process.Start();
				// give the process max 10 minutes to get the module from CVS
				if (!process.WaitForExit(10 * 60 * 1000))
				{
					// After 600000 ms the process is killed. The TimeoutException leaves Execute,
					// so no later modules are processed.
					process.Kill();
					throw new TimeoutException("Checking out module " + moduleName + " took more than 10 minutes.");
				}
				this.Log.LogMessage(MessageImportance.Low, "CreateChangeLog::Finished checking out module {0}", moduleName);

				process.Dispose();

				RootPath = tempPath;
			}

			using (Process p = new Process())
			{
				p.StartInfo.RedirectStandardOutput = true;
				// Builds "-d <CvsRoot> log -d "<from><<to>"". The dates come from DateTime's
				// default ToString, so their format follows the current culture.
				p.StartInfo.Arguments = "-d " + this.CvsRoot + " log";

				if (null != FromDate && null != ToDate)
				{
					p.StartInfo.Arguments += " -d \"" + FromDate + "<" + ToDate + "\"";
				}

				p.StartInfo.FileName = this.CvsClient;
				p.StartInfo.UseShellExecute = false;
				p.StartInfo.WorkingDirectory = RootPath + Path.DirectorySeparatorChar + moduleName;
				this.Log.LogMessage(MessageImportance.Low, "Loading logs for module");
				this.Log.LogMessage(MessageImportance.Low, p.StartInfo.WorkingDirectory);
				this.Log.LogMessage(MessageImportance.Low, p.StartInfo.FileName);
				this.Log.LogMessage(MessageImportance.Low, p.StartInfo.Arguments);
				p.Start();
				p.WaitForExit(5000);
				System.Threading.Thread.Sleep(TimeSpan.Zero);
				this.Log.LogMessage(MessageImportance.Low, "Loaded logs for module");

				CvsLogReader logReader = new CvsLogReader();

				logReader.ReadLog(p.StandardOutput, ds.RawLog, moduleName);

				p.Dispose();
			}

			// Marks the rows read so far as unchanged before CreateOutput converts them.
			ds.AcceptChanges();

			GC.Collect();
			GC.WaitForPendingFinalizers();
			System.Threading.Thread.Sleep(TimeSpan.Zero);

			if (null != tempPath)
			{
				// Clears file attributes in the temp checkout so that the recursive
				// Directory.Delete on the next run for this module can remove files marked
				// read-only. RootPath is then dropped so the next module is checked out again.
				SetAttributesToNormal(tempPath);

				RootPath = null;
				tempPath = null;
			}
		}

		private void CreateOutput(string moduleName, CvsDataSet ds, string htmlFile, string detailedHtmlFile)
		{
			this.Log.LogMessage(MessageImportance.Low, "CreateOutput");

			CvsChangeLog log = new CvsChangeLog();

			// Fills the data set from its raw log rows through CvsChangeLog before anything is
			// written.
			log.RawLog2ChangeLog(ds);
			ds.AcceptChanges();

			// With several modules each one gets its own XML file, named as the HTML files are.
			if (null != XmlFile)
				ds.WriteXml(this.ModuleNames.Length > 1 ? ChangeLog.CreateChangeLogFileName(moduleName, XmlFile) : XmlFile);
			// The schema goes to the same path for every module, and each write replaces the last.
			if (null != XmlSchema)
				ds.WriteXmlSchema(XmlSchema);

			// create the minimal html version
			if (null != HtmlFile)
				CreateHtmlFile(moduleName, log, ds, htmlFile, false);

			// create the detailed html version
			if (null != DetailedHtmlFile)
				CreateHtmlFile(moduleName, log, ds, detailedHtmlFile, true);

			// done
			ds.Dispose();
		}

		/// <summary>
		/// Walks the tree depth first and sets every file to FileAttributes.Normal.
		/// </summary>
		private void SetAttributesToNormal(string path)
		{
			this.Log.LogMessage(MessageImportance.Low, "SetAttributesToNormal");

			DirectoryInfo dirInfo = new DirectoryInfo(path);
			foreach (FileInfo fileInfo in dirInfo.GetFiles())
			{
				fileInfo.Attributes = FileAttributes.Normal;
			}
			string[] subdirs = Directory.GetDirectories(path);
			foreach (string subdir in subdirs)
			{
				SetAttributesToNormal(Path.Combine(path, subdir));
			}
		}

		private void CreateHtmlFile(string moduleName, CvsChangeLog changelog, CvsDataSet ds, string fileName, bool detailed)
		{
			this.Log.LogMessage(MessageImportance.Low, "CreateHtmlFile");

			this.Log.LogMessage(MessageImportance.Low, "CreateHtmlFile::Creating HTML file {0}", fileName);
			// When AllInOne is set the file is opened for appending, so each module's section
			// follows the previous one. Otherwise the file is overwritten.
			using (StreamWriter w = new StreamWriter(fileName, AllInOne))
			{
				// write a header to the file
				if (null == this.LogTemplate)
				{
					w.WriteLine("<h2>" + "Change log for " + moduleName + "</h2><br>");
					w.WriteLine("<i>Created " + DateTime.Now.ToString() + "</i>");
				}
				else
				{
					// A template file replaces the default header and is copied line by line.
					StreamReader r = File.OpenText(this.LogTemplate);
					string line;

					while ((line = r.ReadLine()) != null)
					{
						w.WriteLine(line);
					}

					r.Close();
				}

				w.WriteLine("<br />");

				w.AutoFlush = true;
				changelog.ChangeLog2Html(ds, w,
					this.ViewCvsUrl, detailed, 
					this.CvsRoot.Substring(this.CvsRoot.LastIndexOf("/") + 1),
					detailed && this.ShowBranches);
				w.WriteLine("<br /><hr />Created by EPiServer Build Environment");

				// close the stream
				w.Close();
			}
		}


		#endregion
	}
}

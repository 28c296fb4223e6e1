using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace EPiServer.Build.Tasks
{
	public class RelocateCss : Task
	{
		/// <summary>
		/// Only URLs made of slashes, word characters, hyphens and dots are rewritten. Anything
		/// else, such as a query string or an empty url(), leaves the url(...) untouched.
		/// </summary>
		private const string RegEx = @"url\([\'\""]?(?<url>[/\w\-\.]+)[\'\""]?\)";

        /// <summary>
        /// Relocate css content to the specified destination, change the syntax to work
        /// from a new location.
        /// </summary>
        public RelocateCss()
        {
        }

        /// <summary>
        /// The css files, ex: <itemgroup><element include="@(CSSFiles"/></itemgroup>
        /// </summary>
        [Required]
        public ITaskItem[] CssFiles { get; set; }

        /// <summary>
        /// The contains the files after they have been relocated
        /// </summary>
        [Output]
        public ITaskItem[] RelocatedCssFiles { get; set; }

        /// <summary>
        /// The destination in where the files should be generated
        /// </summary>
        [Required]
        public string Destination { get; set; }

        /// <summary>
        /// The current full path on the destination dir
        /// </summary>
        private string _destinationFullPath;

        /// <summary>
        /// The father diretory path for the current css file
        /// </summary>
        private string _currentDirectory;

        /// <summary>
        /// The destination full path lenth
        /// </summary>
        private int _destinationPathLen;

        /// <summary>
        /// Css path prefix to apend to each css file to know for what external path it was relocated
        /// </summary>
        [Required]
        public string Prefix { get; set; }

        /// <summary>
        /// MSBUILD target execution process
        /// </summary>
        /// <returns>True if the process completed successfully</returns>
		public override bool Execute()
		{
			// An empty CssFiles array fails the task. Nothing is written in that case.
			if (CssFiles.Length == 0)
			{
				Log.LogError("Cannot execute without at less one css file");
				return false;
			}

			var dir = new DirectoryInfo(Destination);
			_destinationFullPath = dir.FullName;
			// The trailing separator makes the StartsWith checks match whole folder names only,
			// and lets the prefix be cut off by length alone.
			if (!_destinationFullPath.EndsWith(Path.DirectorySeparatorChar))
				_destinationFullPath = _destinationFullPath + Path.DirectorySeparatorChar;

            _destinationPathLen = _destinationFullPath.Length;
            var files = CssFiles.Select(f => new FileInfo(f.ItemSpec)).ToList();

			Log.LogMessage(MessageImportance.Normal, "Relocating {0} css files to {1}", CssFiles.Length, _destinationFullPath);

            var relocatedFiles = new List<ITaskItem>();
		
			for (var i=0; i<files.Count; i++)
			{
				var file = files[i];
				_currentDirectory = file.DirectoryName;
				if (!_currentDirectory.EndsWith(Path.DirectorySeparatorChar))
					_currentDirectory = _currentDirectory + Path.DirectorySeparatorChar;

				// Every stylesheet must already sit under Destination, because rewritten URLs are
				// made relative to Destination's root.
				if (!_currentDirectory.StartsWith(_destinationFullPath, true, CultureInfo.InvariantCulture))
				{
					Log.LogError("The file path '{0}' is not located under the destination '{1}'", file.DirectoryName, _destinationFullPath);
					return false;
				}

				if (!file.Exists)
				{
					Log.LogError("The file '{0}' does not exist", file.FullName);
					return false;
				}

			    var source = File.ReadAllText(file.FullName);
				var regex = new Regex(RegEx, RegexOptions.Multiline | RegexOptions.IgnoreCase);
				source = regex.Replace(source, HandleMatch);

			    // The loop index keeps stylesheets that share a name in different folders from
			    // overwriting each other, e.g. "p-0-site.css" and "p-1-site.css".
			    var newFile = _destinationFullPath + Prefix + "-" + i + "-" + file.Name;
			    relocatedFiles.Add(new TaskItem(newFile));
				File.WriteAllText(newFile, source);
			}

		    RelocatedCssFiles = relocatedFiles.ToArray();
			return true;
		}

		private string HandleMatch(Match match)
		{
			var relativeUrl = match.Groups["url"].Value;
			// The URL is resolved against the stylesheet's own folder. For example, Destination
			// C:\out\, a stylesheet in C:\out\css\ and "../img/a.png" give C:\out\img\a.png.
			var absolutePath = Path.Combine(_currentDirectory, relativeUrl);
			var resultUrl = new FileInfo(absolutePath);

			if (!resultUrl.FullName.StartsWith(_destinationFullPath, true, CultureInfo.InvariantCulture))
			{
				Log.LogError("The resolved file path '{0}' is not located under the destination '{1}' (url={2}, currentDir={3})", resultUrl.FullName, _destinationFullPath, relativeUrl, _currentDirectory);
				// A URL resolving outside Destination is logged and left as it was. The remaining
				// URLs and files are still processed.
				return match.Value;
			}

            // Continuing the example, the result is "img/a.png": it is relative to Destination
            // with forward slashes.
            var newUrl = resultUrl.FullName.Substring(_destinationPathLen).Replace(@"\", "/");
			Log.LogMessage(MessageImportance.Low, "Replacing url '{0}' with '{1}'", relativeUrl, newUrl);
			return match.Value.Replace(relativeUrl, newUrl);
		}
	}
}

using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.RegularExpressions;
using EPiServer.Build.Tools;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;

namespace EPiServer.Build.Tasks
{
    /// <summary>
    /// Will return the branch name for a specific team foundation branch path
    /// </summary>
	public class GetTFBranch : Task
	{
        /// <summary>
        /// Out name for the BranchName output variable
        /// </summary>
        [Output]
		public string BranchName { get; private set; }

        /// <summary>
        /// Out name for the BranchNameHash output variable
        /// </summary>
		[Output]
		public int BranchNameHash
		{
			get
			{
				int hash = GuidExtension.CreateDeterministicGuid(BranchName).GetHashCode();
				return hash * Math.Sign(hash);
			}
		}

        /// <summary>
        /// Set this to a specific split index for the path like $/Archive/Branch/CMS/... 
        /// where Archive = 2, Branch = 3, CMS = 4.
        /// Negative values count backwards from the end of the path.
        /// </summary>
		public int BranchElementIndex { get; set; }

        /// <summary>
        /// The VersionControl server name 
        /// </summary>
		public string ServerName { get; set; }

        /// <summary>
        /// If ServerName and this property is set it will use the TF SDK
        /// to retrieve the server path of this local path.
        /// For example  "$/Archive/Branch/CMS/1.0.0"
        /// If the branch contains multiple possible branch names, please use BranchElementIndex to help select the correct one.
        /// </summary>
		public string BranchLocalPath { get; set; }

        /// <summary>
        /// Instead of resolving the Branch name from TF SDK this let you specify a
        /// propety file, if specified it will take precedense avoiding the use of the TF SDK.
        /// Ex: Server path:    $/Archive/Branch/CMS/1.0.0
        /// </summary>
		public string PropertyFile { get; set; }

        /// <summary>
        /// Resolves the branch from propety files or SDK
        /// </summary>
		public override bool Execute()
		{
			// Either PropertyFile alone, or both ServerName and BranchLocalPath, must be given; a
			// missing pair is thrown as an exception rather than logged.
			if (string.IsNullOrEmpty(PropertyFile) && (string.IsNullOrEmpty(ServerName) || string.IsNullOrEmpty(BranchLocalPath)))
				throw new ArgumentException("The PropertyFile parameter or the ServerName and BranchLocalPath are required.");

			// A non-empty PropertyFile takes precedence, and the server is never contacted in that
			// case.
			if (string.IsNullOrEmpty(PropertyFile))
			{
				var vcs = TfsTeamProjectCollectionFactory.GetTeamProjectCollection(new Uri(ServerName)).GetService<VersionControlServer>();
				var item = vcs.GetItem(BranchLocalPath);
				if (BranchElementIndex != 0)
				{
					// The server path starts with "$/", so the first element is always empty:
					// "$/Archive/Branch" splits into "", "Archive", "Branch". This is why a
					// positive index N reads element N-1.
					var pathSplited = item.ServerItem.TrimStart('$').Split('/');
					// Rejects indexes that would fall outside the split array. For 3 elements, 3
					// is still accepted, but -3 is not.
					if (pathSplited.Length < BranchElementIndex || pathSplited.Length <= (BranchElementIndex * -1))
					{
						Log.LogError("BranchName could not be resolved given the provided BranchLocalPath.");
						return false;
					}
					if (BranchElementIndex > 0)
					{
						BranchName = pathSplited[BranchElementIndex - 1];
					}
					else
					{
						// A negative index reads Length+index-1. With "", "Archive", "Branch", -1
						// reads element 1, which is "Archive".
						BranchName = pathSplited[pathSplited.Length + BranchElementIndex - 1];
					}
				}
				else
				{
					// Captures the last path segment. It must begin with a word character and may
					// then contain word characters, spaces and dots; trailing spaces are dropped.
					const string pattern = @"^\$(/[\w\s\.]*)*/(?<BranchName>(\w)[\w\s\.]*)\s*$";
					var regex = new Regex(pattern, RegexOptions.ExplicitCapture);
					var matches = regex.Matches(item.ServerItem);
					if (matches.Count == 0)
					{
						Log.LogError("BranchName could not be resolved given the provided BranchLocalPath.");
						return false;
					}

					BranchName = matches[0].Groups["BranchName"].Value;
				}

				Log.LogMessage("Branch resolved as '{0}'.", BranchName);

				return true;
			}

			if (!File.Exists(PropertyFile))
			{
				Log.LogError("Branch information could not be retrieved from '{0}'", PropertyFile);
				return false;
			}

			// The same last-segment rule as the server lookup, applied to a "Server path : $/..."
			// line.
			const string TfsPattern = @"^\s*Server path\s*:\s*\$(/[\w\s\.]*)*/(?<BranchName>(\w)[\w\s\.]*)\s*$";
			string line;
			var reg = new Regex(TfsPattern, RegexOptions.Multiline);
			using (var reader = new StreamReader(PropertyFile))
			{
				// Reading stops at the first empty line or at end of file, so a matching line
				// after a blank one is not found.
				while (!string.IsNullOrEmpty(line = reader.ReadLine()))
				{
					var matches = reg.Matches(line);
					if (matches.Count <= 0) continue;
					BranchName = matches[0].Groups["BranchName"].Value;
					Log.LogMessage("Branch resolved as '{0}'.", BranchName);
					return true;
				}
			}

			Log.LogError("Branch name could not be determined");
			return false;
		}    
	}
}

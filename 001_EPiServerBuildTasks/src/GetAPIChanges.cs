/*
 * MSBuild task that compares two assembly files and reports differences in their public API.
 * Execute passes both files to CollectDiff and walks the differences the returned DiffSet yields
 * for the ShowAdded and ShowRemoved flags. It drops entries matched by IgnoreAPIs, and member
 * entries whose type changed when IgnoreImplicitChanges is set. Each remaining removal is logged
 * as an error and each addition as a message, all mirrored to OutputFile when one is given. The
 * task returns false only when the comparison throws; otherwise it returns true, even after
 * logging removals as errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System.Reflection;

namespace EPiServer.Build.Tasks
{
    /// <summary>
    /// This task produces a list of differences between two versions of an API assembly.
    /// </summary>
    public class GetAPIChanges : AppDomainIsolatedTask
    {
        private string oldVersionPath;
        private string newVersionPath;
        private bool showAdded;
        private bool showRemoved;
        private ITaskItem[] ignoreAPIs;
        private string _outputFile;
        private bool _ignoreImplicitChanges;

        /// <summary>
        /// By default only removals are reported, additions are hidden and member changes of
        /// changed types are skipped.
        /// </summary>
        public GetAPIChanges()
        {
            ShowRemoved = true;
            ShowAdded = false;
            IgnoreImplicitChanges = true;
        }

        [Required]
        public string OldVersionPath
        {
            get { return oldVersionPath; }
            set { oldVersionPath = value; }
        }

        [Required]
        public string NewVersionPath
        {
            get { return newVersionPath; }
            set { newVersionPath = value; }
        }

        public bool ShowAdded
        {
            get { return showAdded; }
            set { showAdded = value; }
        }

        public bool ShowRemoved
        {
            get { return showRemoved; }
            set { showRemoved = value; }
        }

        /// <summary>
        /// Each item's ItemSpec is a type name matched against a difference's type. Its optional
        /// "Member" metadata is a semicolon-separated list of signatures to ignore; without that
        /// metadata the whole type is skipped.
        /// </summary>
        public ITaskItem[] IgnoreAPIs
        {
            get { return ignoreAPIs; }
            set { ignoreAPIs = value; }
        }

        public string OutputFile
        {
            get { return _outputFile; }
            set { _outputFile = value; }
        }

        public bool IgnoreImplicitChanges
        {
            get { return _ignoreImplicitChanges; }
            set { _ignoreImplicitChanges = value; }
        }

        /// <inheritdoc />
        public override bool Execute()
        {
            string tempPath = Path.GetTempPath();

            FileInfo oldVersionFile = new FileInfo(OldVersionPath);
            FileInfo newVersionFile = new FileInfo(NewVersionPath);

            CompareAssemblies.DiffSet diffSet;
            try
            {
                // Any failure while loading or comparing the two assemblies is logged as an error
                // and fails the task.
                diffSet = CompareAssemblies.Program.CollectDiff(oldVersionFile, newVersionFile);
            }
            catch (Exception e)
            {
                Log.LogErrorFromException(e);
                return false;
            }

            // Keyed by ItemSpec, so when two items name the same type, the later one replaces the
            // earlier and only its Member metadata counts.
            Dictionary<string, ITaskItem> ignoreList = new Dictionary<string, ITaskItem>();
            if (IgnoreAPIs != null)
            {
                foreach (ITaskItem item in IgnoreAPIs)
                {
                    ignoreList[item.ItemSpec] = item;
                }
            }

            StreamWriter sw = null;
            // With no OutputFile, sw stays null and every WriteMessage overload writes to the
            // build log only.
            if (!String.IsNullOrEmpty(OutputFile))
            {
                sw = new StreamWriter(OutputFile);
            }

            AssemblyName old = new AssemblyName(diffSet.OldAssembly.FullName);
            AssemblyName newA = new AssemblyName(diffSet.NewAssembly.FullName);
            string header = string.Format("Listing differences in public APIs for {0} between version {1} and {2}", old.Name, old.Version, newA.Version);
            WriteMessage(sw, header, MessageImportance.High);

            int removed = 0;
            int added = 0;
            int ignored = 0;
            foreach (CompareAssemblies.SignatureDiff diff in diffSet.Differences(ShowAdded, ShowRemoved))
            {
                // The lookup uses OldType when it is set and NewType only otherwise.
                if (ignoreList.ContainsKey(diff.OldType ?? diff.NewType))
                {
                    bool useOld = diff.OldType != null;
                    ITaskItem item = (useOld) ? ignoreList[diff.OldType] : ignoreList[diff.NewType];

                    string rawIgnores = item.GetMetadata("Member");
                    // A type-wide ignore skips the entry silently; it is neither logged nor
                    // counted in ignored.
                    if (String.IsNullOrEmpty(rawIgnores))
                    {
                        // ignore the entire type
                        continue;
                    }
                    // Each listed signature is trimmed and must equal the signature exactly; "void
                    // A(); int B" yields "void A()" and "int B". If the old signature has no
                    // match, the new signature is still checked.
                    string[] members = rawIgnores.Split(';');
                    if (useOld && Array.Exists(members, delegate(string s) { return (s.Trim() == diff.OldSignature); }))
                    {
                        ignored++;
                        WriteMessage(sw, "Ignored: " + diff.OldSignature, false);
                        continue;
                    }
                    else if (Array.Exists(members, delegate(string s) { return s.Trim() == diff.NewSignature; }))
                    {
                        ignored++;
                        WriteMessage(sw, "Ignored: " + diff.NewSignature, false);
                        continue;
                    }
                }

                // A member-level difference is dropped when IsTypeChanged reports its old or new
                // type as changed, so only the type-level entry for that type remains.
                if (IgnoreImplicitChanges && !diff.IsTypeSignature &&
                    (diffSet.IsTypeChanged(diff.OldType) || diffSet.IsTypeChanged(diff.NewType)))
                {
                    continue;
                }

                // A difference that carries both signatures can pass both checks and is then
                // counted once as removed (logged as an error) and once as added.
                if (diff.OldSignature != null && ShowRemoved)
                {
                    removed++;
                    WriteMessage(sw, diff.ToString(), true);
                }
                if (diff.NewSignature != null && ShowAdded)
                {
                    added++;
                    WriteMessage(sw, diff.ToString());
                }
            }

            // The total is the sum of the three counters, e.g. 3 removed, 1 added, 2 ignored gives
            // 6. Type-wide ignores and skipped implicit changes are not counted.
            WriteMessage(sw, string.Format("Changes found: {0} removed, {1} added, {2} ignored, {3} in total.", removed, added, ignored, removed + added + ignored), MessageImportance.High);
            WriteMessage(sw, string.Empty);

            if (sw != null)
            {
                sw.Close();
            }

            return true;
        }

        private void WriteMessage(StreamWriter sw, string message)
        {
            WriteMessage(sw, message, false);
        }

        /// <summary>
        /// The error flag only picks LogError over a normal-importance LogMessage; the text written
        /// to the file is the same either way.
        /// </summary>
        private void WriteMessage(StreamWriter sw, string message, bool error)
        {
            if (error)
                Log.LogError(message);
            else
                Log.LogMessage(message);

            if (sw != null)
            {
                sw.WriteLine(message);
            }
        }

        /// <summary>
        /// Used for the header and the summary so that they show at the requested build log
        /// importance.
        /// </summary>
        private void WriteMessage(StreamWriter sw, string message, MessageImportance importance)
        {
            Log.LogMessage(importance, message);
            if (sw != null)
            {
                sw.WriteLine(message);
            }
        }
    }
}

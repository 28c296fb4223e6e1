/*
 * Reads an XML package file and turns it into MSBuild items, one per imported file, each carrying
 * PackageName, Url and Batch metadata. Execute finds every element named by PackageType, requires
 * a name attribute and at least one import child with a url, and builds each item path as BasePath
 * plus that url. A non-empty overlays attribute adds, through HandleOverlays, extra packages for
 * each semicolon-separated overlay suffix. SetBatchNumber then numbers the collected items into
 * batches, and ValidateFiles checks that every file exists. Any failure logs an error and returns
 * false before Packages is assigned, so Packages is only set on success.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace EPiServer.Build.Tasks
{
    public class GetCompressionPackages : Task
	{
	    /// <summary>
	    /// Element and attribute names read from the package file, and the metadata keys written on
	    /// each output item.
	    /// </summary>
	    private const string ImportsName = "import";
        private const string PackageName = "name";
        private const string OverlaysName = "overlays";
	    private const string PackageBatchMetadata = "Batch";
	    private const string PackageNameMetadata = "PackageName";
	    private const string PackageUrlAttribute = "url";
	    private const string PackageUrlMetadata = "Url";

        #region Input

        /// <summary>
        /// Number of files per batch within one package run. With zero, the division in
        /// SetBatchNumber is infinite and Convert.ToInt32 throws.
        /// </summary>
        [Required]
        public Int32 BatchSize { get; set; }

        #endregion

        #region Output

        [Output]
        public ITaskItem[] Packages { get; set; }

        #endregion

        #region Input / Output

        /// <summary>
        /// Element name searched at any depth of the package file; a plain string name matches only
        /// elements in no XML namespace.
        /// </summary>
        [Required]
        public String PackageType { get; set; }

        [Required]
        public String PackageFile { get; set; }

        /// <summary>
        /// Prefix for every import url; a trailing backslash is added in Execute if missing.
        /// </summary>
        [Required]
        public String BasePath { get; set; }

        #endregion

        public override bool Execute()
        {
            if (!File.Exists(PackageFile))
            {
                Log.LogError("Package file does not exist: " + PackageFile);
                return false;
            }

            var doc = XDocument.Load(PackageFile);

            // The query is lazy and is enumerated again by Count and by the loop below; both
            // passes see the same elements.
            IEnumerable<XElement> packageElements = from p in doc.Descendants(PackageType) select p;
            if (packageElements.Count() == 0)
            {
                Log.LogError("Found no {0} in package file {1}", PackageType, PackageFile);
                return false;
            }

            List<ITaskItem> output = new List<ITaskItem>();

            var basePathFixed = this.BasePath;
            // The backslash lets the url be appended directly: BasePath "C:\site" and url
            // "js/a.js" give "C:\site\js/a.js".
            if(!basePathFixed.EndsWith(@"\"))
            {
                basePathFixed += @"\";
            }

            foreach (XElement packageElement in packageElements)
            {
                if (packageElement.Attribute(GetCompressionPackages.PackageName) == null)
                {
                    Log.LogError("Found package without name in file {0}", PackageFile);
                    return false;
                }

                var packageName = packageElement.Attribute(GetCompressionPackages.PackageName).Value;
                // ToList keeps one set of TaskItem objects, so the items added to output and those
                // passed to HandleOverlays are the same ones. An import without a url attribute
                // throws here.
                IEnumerable<ITaskItem> foundImports = (from i in packageElement.Descendants(ImportsName) 
                    select new TaskItem(basePathFixed + i.Attribute(GetCompressionPackages.PackageUrlAttribute).Value, GetMetaData(packageName, i.Attribute(GetCompressionPackages.PackageUrlAttribute).Value))).ToList();

                // A single package without imports fails the whole task, even if earlier packages
                // were fine.
                if (foundImports.Count() == 0)
                {
                    Log.LogError("Found no imports in package file {0}", PackageFile);
                    return false;
                }
                Log.LogMessage(MessageImportance.Normal, "Found and resolved package {0} with {1} files", packageName, foundImports.Count());
                output.AddRange(foundImports);

                // Overlay items go right after their base package, so SetBatchNumber sees them as
                // their own run under the name packageName plus overlay.
                if(packageElement.Attribute(GetCompressionPackages.OverlaysName) != null && !string.IsNullOrEmpty(packageElement.Attribute(GetCompressionPackages.OverlaysName).Value))
                    output.AddRange(this.HandleOverlays(packageName, packageElement.Attribute(GetCompressionPackages.OverlaysName).Value.Split(new char[]{';'}), foundImports));
            }

            // Batch numbers can only be set once all items are collected, because numbering
            // depends on the final order.
            SetBatchNumber(output);

            // Stops at the first missing file, so one run reports at most one missing file.
            if(!ValidateFiles(output)) 
                return false;
            
            Packages = output.ToArray();
            return true;
        }

        /// <summary>
        /// Checks each item path on disk and logs the package name and url of the first missing
        /// one.
        /// </summary>
        private bool ValidateFiles(List<ITaskItem> output)
        {
            foreach (ITaskItem item in output)
            {
                if (!File.Exists(item.ItemSpec))
                {
                    Log.LogError("Package '{0}' defines file '{1}' which does not exist ({2})",
                                                   item.GetMetadata(PackageNameMetadata),
                                                   item.GetMetadata(PackageUrlMetadata),
                                                   PackageFile);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Numbers items within each run of consecutive items with the same PackageName, restarting
        /// at 1 when the name changes. With BatchSize 2, five items of one package get batches 1,
        /// 1, 2, 2, 3. A package name that appears again after another one starts a new count.
        /// </summary>
        private void SetBatchNumber(List<ITaskItem> output)
        {
            string previousPackage = string.Empty;
            int previousFilesCount = 1;
            for (int i = 0; i < output.Count; i++)
            {
                var item = output[i];

                if(previousPackage != item.GetMetadata(GetCompressionPackages.PackageNameMetadata))
                {
                    previousPackage = item.GetMetadata(GetCompressionPackages.PackageNameMetadata);
                    previousFilesCount = 1;
                }

                item.SetMetadata(GetCompressionPackages.PackageBatchMetadata, string.Format("{0}", Convert.ToInt32(Math.Ceiling((double)previousFilesCount / this.BatchSize))));

                previousFilesCount++;
            }
        }

        /// <summary>
        /// For each overlay and each import, adds the original file under package name plus
        /// overlay, then the overlay variant when that file exists. With overlay "-rtl" and import
        /// "C:\site\css\main.css" (url "css/main.css") in package "Core", package "Core-rtl" gets
        /// main.css and, if present, "C:\site\css\main-rtl.css" with url "css/main-rtl.css".
        /// </summary>
        private IEnumerable<ITaskItem> HandleOverlays(string packageName, string[] overlays, IEnumerable<ITaskItem> foundImports)
        {
            var result = new List<ITaskItem>();
            foreach (var overlay in overlays)
            {
                foreach (var item in foundImports)
                {
                    result.Add(new TaskItem(item.ItemSpec, GetMetaData(packageName + overlay, item.GetMetadata(GetCompressionPackages.PackageUrlMetadata))));

                    // The original is added unconditionally, so an overlay package always has
                    // every import even when no variant exists.
                    var overlayFilePath = this.InjectOverlay(overlay, item.ItemSpec);
                    var overlayUrl = this.InjectOverlayUrl(overlay, item.GetMetadata(GetCompressionPackages.PackageUrlMetadata));
                    
                    //Only add overlays if the files actually exists
                    if (File.Exists(overlayFilePath))
                    {
                        result.Add(new TaskItem(overlayFilePath, GetMetaData(packageName + overlay, overlayUrl)));
                    }
                }
            }

            Log.LogMessage(MessageImportance.Normal, "Found and resolved {0} overlays with {1} files", overlays.Count(), result.Count());

            return result;
        }

        /// <summary>
        /// Inserts the overlay before the extension and rebuilds the path with the platform
        /// separator; a file without an extension gets the overlay at the end.
        /// </summary>
        private string InjectOverlay(string overlay, string filePath)
        {
            return Path.GetDirectoryName(filePath) + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(filePath) + overlay + Path.GetExtension(filePath);
        }

        /// <summary>
        /// Works on the url string itself, keeping its own separators; the extension is cut off,
        /// the overlay added, and the extension put back.
        /// </summary>
        private string InjectOverlayUrl(string overlay, string url)
        {
            var extension = Path.GetExtension(url);
            return url.Substring(0, url.Length - extension.Length) + overlay + extension;
        }

        /// <summary>
        /// Batch starts as "0" and is overwritten by SetBatchNumber. The return type is the
        /// non-generic IDictionary because that is what the TaskItem constructor takes.
        /// </summary>
        private IDictionary GetMetaData(string packageName, string url)
        {
            IDictionary<string, string> data = new Dictionary<string, string>();
            data.Add(GetCompressionPackages.PackageNameMetadata, packageName);
            data.Add(GetCompressionPackages.PackageUrlMetadata, url);
            data.Add(GetCompressionPackages.PackageBatchMetadata, "0");
            return (IDictionary)data;
        }
	}
}

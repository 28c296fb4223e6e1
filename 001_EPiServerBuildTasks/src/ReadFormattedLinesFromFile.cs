/*
 * Reads a text file into the task's Lines output with one item per line, keeping each line's
 * spacing as it is. With KeepFormatting true (the default), it reads the lines itself and turns
 * each empty or whitespace-only line into a single-space item, so the line count stays the same.
 * With KeepFormatting false, it runs the base task unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Tasks;
using Microsoft.Build.Utilities;

namespace EPiServer.Build.Tasks
{
    /// <summary>
    /// Similar to the ReadLinesFromFile task but preserves spaces and
    /// keeps void lines as well
    /// </summary>
    public class ReadFormattedLinesFromFile : ReadLinesFromFile
    {
        private bool _keepFormatting;

        public ReadFormattedLinesFromFile()
        {
            _keepFormatting = true;
        }

        /// <inheritdoc />
        public override bool Execute()
        {
            if (!KeepFormatting)
            {
                return base.Execute();
            }

            // A missing File item or a path that does not exist returns false without logging an
            // error.
            if (File != null && System.IO.File.Exists(File.ItemSpec))
            {
                string[] lines = null; 
                try
                {
                    lines = System.IO.File.ReadAllLines(File.ItemSpec);
                }
                catch (Exception e)
                {
                    // These file-access exceptions are logged as errors with the stack trace and
                    // fail the task; any other exception is rethrown.
                    if (e is UnauthorizedAccessException ||
                        e is ArgumentNullException ||
                        e is PathTooLongException ||
                        e is DirectoryNotFoundException ||
                        e is NotSupportedException ||
                        e is ArgumentException ||
                        e is System.Security.SecurityException ||
                        e is IOException)
                    {
                        this.Log.LogErrorFromException(e, true);
                        return false;
                    }
                    throw;
                }
                List<ITaskItem> tempLines = new List<ITaskItem>();
                foreach (string line in lines)
                {
                    // Lines with content are kept untrimmed, so leading and trailing spaces
                    // survive.
                    if (line.Trim().Length > 0)
                    {
                        tempLines.Add(new TaskItem(line));	
                    }
                    else
                    {
                        // Empty and whitespace-only lines all become one space, so blank lines
                        // still produce an item in their position.
                        tempLines.Add(new TaskItem(" "));	
                    }
                }
                this.Lines = tempLines.ToArray();
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool KeepFormatting
        {
            get
            {
                return _keepFormatting;
            }
            set
            {
                _keepFormatting = value;
            }
        }
    }
}

/*
 * Abstract base for command-line tool tasks. It locates the tool as ToolPath combined with the
 * subclass's ToolName, uses WorkingDirectory when set instead of the default, logs the tool's
 * standard output at high importance, and offers a helper for quoting arguments.
 */
using System.IO;
using System.Text;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;

namespace EPiServer.Build.Tasks
{
    public abstract class ToolTaskBase : ToolTask
    {

        private string _workingDirectory;

        protected abstract override string ToolName
        {
            get;
        }

        public string WorkingDirectory
        {
            get
            {
                return _workingDirectory;
            }
            set
            {
                _workingDirectory = value;
            }
        }

        protected override string GenerateFullPathToTool()
        {
            // Requires ToolPath to be set first; Path.Combine throws on null.
            return Path.Combine(ToolPath, ToolName);
        }

        protected override string GetWorkingDirectory()
        {
            // A null WorkingDirectory falls back to ToolTask's default.
            return _workingDirectory ?? base.GetWorkingDirectory();
        }

        /// <summary>
        /// Adds the text in double quotes followed by a space, so "a b" becomes "\"a b\" ". Quotes
        /// inside the text are not escaped.
        /// </summary>
        protected static void AppendQuotedString(string text, StringBuilder builder)
        {
            builder.Append("\"");
            builder.Append(text);
            builder.Append("\" ");
        }

        protected override MessageImportance StandardOutputLoggingImportance
        {
            get
            {
                return MessageImportance.High;
            }
        }

    }
}

/*
 * Builds one SQL install script as an MSBuild task. Execute opens the output file under TargetPath
 * and writes a header of SQL comment lines that holds a validating query. It then appends a fixed
 * list of script files through CopyToTargetStream. The validating query compares the version
 * reported by an existing procedure with DatabaseVersion, so an empty database can be told apart
 * from one at this version or at another. Exceptions are logged and fail the task, and the writer,
 * once opened, is always closed.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;

namespace EPiServer.Build.Tasks
{
    public class BuildSqlScript : Task
    {
        private string _databaseVersion;
        private bool _oracleScript;
        private string _sourcePath;
        private string _targetPath;
        /// <summary>
        /// Name of the stored procedure that the validating query looks for and executes to read
        /// the installed version. The constructor sets it to sp_DatabaseVersion.
        /// </summary>
        private string _procedureName;
        private string _outputFileName;

        public BuildSqlScript()
            : base()
        {
            _oracleScript = false;
            _outputFileName = "EPiServerNET.sql";
            _procedureName = "sp_DatabaseVersion";
        }

        public static void CopyToTargetStream(string sourceFileName, StreamWriter targetStream)
        {
            // Source scripts are read as windows-1252 by default. In Execute, only the empty-data
            // script is read as UTF-8.
            CopyToTargetStream(sourceFileName, targetStream, Encoding.GetEncoding("windows-1252"));
        }
        /// <summary>
        /// Appends the file's text to targetStream one line at a time, so each line ends with the
        /// writer's newline. A last line that has no newline still gets one, which keeps the next
        /// file from running onto it. A file that does not exist is skipped, with nothing written
        /// and no error. The target stream stays open for the caller.
        /// </summary>
        public static void CopyToTargetStream(string sourceFileName, StreamWriter targetStream, Encoding encoding)
        {
            if (File.Exists(sourceFileName))
            {
                StreamReader sourceStream = null;
                try
                {
                    sourceStream = new StreamReader(sourceFileName, encoding);
                    string line;
                    while (null != (line = sourceStream.ReadLine()))
                    {
                        targetStream.WriteLine(line);
                    }
                }
                finally
                {
                    if (null != sourceStream)
                    {
                        sourceStream.Close();
                    }
                }
            }
        }

        public override bool Execute()
        {
            string outputFile = Path.Combine(this.TargetPath, _outputFileName);
            StreamWriter outStream = null;

            try
            {
                // Overwrites any existing output file. new UTF8Encoding() writes UTF-8 without a
                // byte order mark.
                outStream = new StreamWriter(outputFile, false, new UTF8Encoding());

                // Every header line starts with "---", so SQL treats it as a comment. The query in
                // the settings block returns 0 when the procedure reports DatabaseVersion, -1 for
                // any other version and 1 when the procedure is absent. For example,
                // DatabaseVersion "5" gives the line "if (@ver = 5)".
                outStream.WriteLine("--- <settings>");
                outStream.WriteLine("--- \t<validatingquery>");
                outStream.WriteLine(String.Format("---\t\t\tif exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[{0}]') and OBJECTPROPERTY(id, N'IsProcedure') = 1)", _procedureName));
                outStream.WriteLine("---\t\t\tbegin");
                outStream.WriteLine("---\t\t\t\tdeclare @ver int");
                outStream.WriteLine(String.Format("---\t\t\t\texec @ver={0}", _procedureName));
                outStream.WriteLine("---\t\t\t\tif (@ver = " + DatabaseVersion + ")");
                outStream.WriteLine("---\t\t\t\t\tselect 0, 'Already correct database version'");
                outStream.WriteLine("---\t\t\t\telse");
                outStream.WriteLine("---\t\t\t\t\tselect -1, 'Invalid database version detected'");
                outStream.WriteLine("---\t\t\tend");
                outStream.WriteLine("---\t\t\telse");
                outStream.WriteLine("---\t\t\t\tselect 1, 'Ok - empty database'");
                outStream.WriteLine("---\t\t</validatingquery>");
                outStream.WriteLine("--- </settings>");

                // Scripts are appended in this fixed order. The procedures script is read from
                // TargetPath rather than SourcePath, so it must already be there, or it is left
                // out without a message.
                CopyToTargetStream(Path.Combine(this.SourcePath, "schema", "sql_tables.sql"), outStream);
                CopyToTargetStream(Path.Combine(this.SourcePath, "schema", "sql_empty_data.sql"), outStream, System.Text.Encoding.UTF8);
                CopyToTargetStream(Path.Combine(this.SourcePath, "schema", "sql_constraints.sql"), outStream);
                CopyToTargetStream(Path.Combine(this.SourcePath, "schema", "sql_indexes.sql"), outStream);
                CopyToTargetStream(Path.Combine(this.SourcePath, "schema", "sql_misc.sql"), outStream);
                CopyToTargetStream(Path.Combine(this.TargetPath, "sql_proc.sql"), outStream);
            }
            catch(Exception ex)
            {
                // Logs the error with its stack trace and fails the task. The finally block still
                // closes the writer, so whatever was written before the failure stays in the
                // output file.
                Log.LogErrorFromException(ex, true);
                return false;
            }
            finally
            {
                if (null != outStream)
                    outStream.Close();
            }

            return true;
        }

        #region Task properties

        public string DatabaseVersion
        {
            get { return _databaseVersion; }
            set { _databaseVersion = value; }
        }

        public bool OracleScript
        {
            get { return _oracleScript; }
            set { _oracleScript = value; }
        }

        [Required]
        public string SourcePath
        {
            get { return _sourcePath; }
            set { _sourcePath = value; }
        }

        [Required]
        public string TargetPath
        {
            get { return _targetPath; }
            set { _targetPath = value; }
        }

        public string ProcedureName
        {
            get { return _procedureName; }
            set { _procedureName = value; }
        }

        public string OutputFileName
        {
            get { return _outputFileName; }
            set { _outputFileName = value; }
        }

        #endregion Task properties
    }
}

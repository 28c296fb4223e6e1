/*
 * Reads the version number of a database from a SQL procedure script. Execute opens
 * SourcePath\proc\ProcedureFileName as windows-1252, finds the first line containing "RETURN " and
 * parses the rest of that line as an integer into DatabaseVersion.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace EPiServer.Build.Tasks
{
    public class GetDatabaseVersion : Task
    {

        private int _databaseVersion;

        private string _sourcePath;

        private string _procedureFileName;

        public GetDatabaseVersion()
        {
            // Default script name; setting ProcedureFileName overrides it.
            _procedureFileName = "sp_DatabaseVersion.sql";
        }

        public override bool Execute()
        {
            String cmsProceduresPath = Path.Combine(SourcePath, "proc", ProcedureFileName);

            StreamReader reader = null;
            try
            {
                reader = new StreamReader(cmsProceduresPath, Encoding.GetEncoding("windows-1252"));
                String line;
                while (true)
                {
                    line = reader.ReadLine();
                    if (line == null)
                    {
                        break;
                    }
                    // The match is case-sensitive and the first matching line wins. pos + 6 starts
                    // at the space after RETURN, which Int32.Parse accepts: "  RETURN 7006" gives
                    // " 7006" and then 7006. Trailing text such as ";" makes Parse throw.
                    int pos = line.IndexOf("RETURN ");
                    if (pos >= 0)
                    {
                        DatabaseVersion = Int32.Parse(line.Substring(pos + 6));
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Parse and file errors end here; true also logs the stack trace.
                this.Log.LogErrorFromException(ex, true);
                return false;
            }
            finally
            {
                if (reader != null) reader.Close();
            }

            // Reached when no line contains "RETURN "; the task fails without logging an error.
            return false;
        }

        #region Public Properties

        [Output]
        public int DatabaseVersion
        {
            get
            {
                return _databaseVersion;
            }
            set
            {
                _databaseVersion = value;
            }
        }

        [Required]
        public String SourcePath
        {
            get
            {
                return _sourcePath;
            }
            set
            {
                _sourcePath = value;
            }
        }

        public string ProcedureFileName
        {
            get
            {
                return _procedureFileName;
            }
            set
            {
                _procedureFileName = value;
            }
        }
        #endregion
    }
}

/*
 * Defines a DataSet named "CvsLogData" that holds CVS log data in two shapes: a flat RawLog table
 * with one row per file revision, and a ChangeLog table linked one-to-many to ChangeLogFile rows
 * through ChangeLogID. The constructor builds the whole schema. The three properties return the
 * tables by the names used when they were created.
 */
using System.Data;

namespace EPiServer.Build.Tasks.ChangeLog
{
	public class CvsDataSet : DataSet
	{
		public CvsDataSet()
		{
			CreateDataSet();
		}
		
		/// <summary>
		/// RawLog's column names are the ones the reader's column map and its ModuleName assignment
		/// write to, so renaming a column here breaks those writes.
		/// </summary>
		private static void CreateCvsLogTable(DataSet log)
		{
			DataTable rawLog = new DataTable("RawLog");
			DataColumn logDateCol = new DataColumn("Date", typeof(System.DateTime));
			DataColumn logAuthorCol = new DataColumn("Author", typeof(System.String));
			DataColumn logFileNameCol = new DataColumn("FileName", typeof(System.String));
			DataColumn logFileRevisionCol = new DataColumn("FileRevision", typeof(System.String));
			DataColumn logSymbolicNamesCol = new DataColumn("SymbolicNames", typeof(System.String));
			DataColumn logCommentCol = new DataColumn("Comment", typeof(System.String));
			DataColumn logModuleNameCol = new DataColumn("ModuleName", typeof(System.String));

			// ID is added first so it becomes the first column. With AutoIncrement and the default
			// seed and step, new rows get IDs 0, 1, 2 and so on.
			DataColumn logIDCol = rawLog.Columns.Add("ID", typeof (System.Int32));
			logIDCol.AutoIncrement = true;
			rawLog.PrimaryKey = new DataColumn[] {logIDCol};
			rawLog.Columns.Add(logDateCol);
			rawLog.Columns.Add(logAuthorCol);
			rawLog.Columns.Add(logFileNameCol);
			rawLog.Columns.Add(logFileRevisionCol);
			rawLog.Columns.Add(logSymbolicNamesCol);
			rawLog.Columns.Add(logCommentCol);
			rawLog.Columns.Add(logModuleNameCol);
			log.Tables.Add(rawLog);
		}

		/// <summary>
		/// ChangeLog holds one row per change and ChangeLogFile one row per affected file.
		/// ChangeLogFile has no primary key of its own.
		/// </summary>
		private static void CreateChangeLogTable(DataSet log)
		{
			//ChangeLog Columns
			DataTable changeLog = new DataTable("ChangeLog");		
			DataColumn changeLogIdCol = changeLog.Columns.Add("ID", typeof(int));
			changeLogIdCol.AutoIncrement = true;
			changeLog.Columns.Add("Date", typeof(System.DateTime));
			changeLog.Columns.Add("Author", typeof(string));
			changeLog.Columns.Add("Comment", typeof(string));
			changeLog.Columns.Add("SymbolicNames", typeof(string));
			changeLog.PrimaryKey = new DataColumn[] {changeLogIdCol};
			log.Tables.Add(changeLog);
		
			//ChangeLogFile Columns
			DataTable changeLogFile = new DataTable("ChangeLogFile");
			// This column is the child side of the link: every ChangeLogFile row must carry the ID
			// of an existing ChangeLog row.
			DataColumn changeLogFileIdCol = changeLogFile.Columns.Add("ChangeLogID", typeof(int));
			changeLogFile.Columns.Add("FileName", typeof(string));
			changeLogFile.Columns.Add("FileRevision", typeof(string));
			changeLogFile.Columns.Add("FileBranch", typeof(string));
			changeLogFile.Columns.Add("ModuleName", typeof(string));
			log.Tables.Add(changeLogFile);

			//One to Many associotion between ChangeLog and ChangeLogFile
			changeLogFile.Constraints.Add("fkChangeLogID", changeLogIdCol, changeLogFileIdCol);
			// Together with the foreign key added just above, this relation lets a ChangeLog row
			// reach its file rows through GetChildRows.
			DataRelation changeLogIdDataRelation = new DataRelation("ChangeLogID", changeLogIdCol, changeLogFileIdCol);
			log.Relations.Add(changeLogIdDataRelation);
		}

		/// <summary>
		/// The relation needs both of its tables in this DataSet, which CreateChangeLogTable
		/// ensures by adding them before it creates the relation.
		/// </summary>
		private void CreateDataSet()
		{
			this.DataSetName = "CvsLogData";

			//Add the tables
			CreateCvsLogTable(this);
			CreateChangeLogTable(this);
		}
		
		/// <summary>
		/// These lookups use the same table names as the Create methods, so renaming a table means
		/// changing the string in both places.
		/// </summary>
		public DataTable ChangeLog
		{
			get{return this.Tables["ChangeLog"];}
		}

		public DataTable ChangeLogFile
		{
			get{return this.Tables["ChangeLogFile"];}
		}

		public DataTable RawLog
		{
			get{return this.Tables["RawLog"];}
		}
	}
}

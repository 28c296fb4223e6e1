using System;
using System.Collections;
using System.Data;
using System.IO;

namespace EPiServer.Build.Tasks.ChangeLog
{
	/// <summary>
	/// Parses cvs log text into rows of a table shaped like RawLog, as CvsDataSet defines it.
	/// </summary>
	public class CvsLogReader
	{
		private static readonly string ENTRY_SEPARATOR = "=============================================================================";
		private static readonly string COMMENT_SEPARATOR = "----------------------------"; 

		/// <summary>
		/// Keys are line prefixes, and "revision " keeps its trailing space. A line that starts
		/// with several keys gets each of them applied.
		/// </summary>
		private static readonly Hashtable LOG_TO_COLUMN_MAP = new Hashtable();

		static CvsLogReader()
		{
			LOG_TO_COLUMN_MAP.Add("Working file:", "FileName");
			LOG_TO_COLUMN_MAP.Add("date:", "Date");
			LOG_TO_COLUMN_MAP.Add("description:", "Comment");
			LOG_TO_COLUMN_MAP.Add("author:", "Author");
			LOG_TO_COLUMN_MAP.Add("symbolic names:", "SymbolicNames");
			LOG_TO_COLUMN_MAP.Add("revision ", "FileRevision");
		}

		/// <summary>
		/// Holds the last matched key, so tab-indented continuation lines append to the same
		/// column. It carries over between calls on the same instance.
		/// </summary>
		private string _lastItem;

		public void ReadLog(StreamReader reader, DataTable log, string moduleName)
		{
			DataRow entryRow = log.NewRow();
			string line = null;
			int lineNr = 0;
			bool gotEntryRow = false;
			
			while ((line = reader.ReadLine()) != null)
			{
				//Comment start
				if (line.IndexOf(COMMENT_SEPARATOR) >= 0)
				{
					//Add previous row
					if (gotEntryRow)
						log.Rows.Add(entryRow);

					// A dash separator starts a new revision row that inherits FileName and
					// SymbolicNames from the previous row.
					DataRow tmp = log.NewRow();
					tmp["FileName"] = entryRow["FileName"];
					tmp["SymbolicNames"] = entryRow["SymbolicNames"];
					tmp["ModuleName"] = moduleName;
					entryRow = tmp;
					lineNr = 1;
					gotEntryRow = true;
				}
					//Comment end
				else if (line.IndexOf(ENTRY_SEPARATOR) >= 0)
				{
					// An equals line closes the file block. Comment capture then stops until the
					// next dash separator. A block with no selected revision adds no row.
					if (gotEntryRow)
						log.Rows.Add(entryRow);
					entryRow = log.NewRow();
					gotEntryRow = false;
					lineNr = -1;
				}
					//Check comment
				else
				{
					// After a dash separator the next two lines are numbered 1 and 2 and are not
					// comment text. Comment text starts at 3, after a branches line if there is one.
					if (lineNr >= 3 && !(lineNr == 3 && line.StartsWith("branches:")))
					{
						if (entryRow.IsNull("Comment"))
							entryRow["Comment"] = line;
						else entryRow["Comment"] = entryRow["Comment"] + "\n" + line;
					}

					//Many separate row data entries are on the same lines
					if (line.IndexOf(";") >= 0)
					{
						//CVSLog sometimes uses ";" as separator between log entries; a tab after
						//it, as in the revisions header line, does not mark a continuation line
						string[] lineEntries = line.Replace(";\t", ";").Split(';');
						// For example "date: X;  author: Y;  state: Exp;" fills Date and Author.
						// "state:" has no mapping and is dropped.
						foreach (string temp in lineEntries) HandleEntry(temp, entryRow, moduleName);
					}
					else HandleEntry(line, entryRow, moduleName);

					if (gotEntryRow) lineNr++;
				}
			}
		}

		/// <summary>
		/// Adds the "rawLine" content to the current data row
		/// </summary>
		/// <param name="rawLine">The line to add</param>
		/// <param name="row">The current row</param>
		/// <param name="moduleName">The name of the log module being parsed</param>
		private void HandleEntry(string rawLine, DataRow row, string moduleName)
		{
			bool append = false;
			string line = rawLine.Trim();
			if (line.StartsWith("?") || line.Length == 0) return;
			if (rawLine.StartsWith("\t"))
			{
				append = true;
				line = _lastItem + line;
			}
			foreach (DictionaryEntry temp in LOG_TO_COLUMN_MAP)
			{
				string key = temp.Key as string;
				if (line.StartsWith(key))
				{
					string tempLine = line.Substring(key.Length).Trim();
					string col = temp.Value as string;
					//Change data type
					object val = Convert.ChangeType(tempLine, row.Table.Columns[col].DataType);
					if (append) row[col] = row[col].ToString() + "\n" + val.ToString();
					else row[col] = val;
					_lastItem = key;
				}
			}
			row["ModuleName"] = moduleName;
		}

	}
}

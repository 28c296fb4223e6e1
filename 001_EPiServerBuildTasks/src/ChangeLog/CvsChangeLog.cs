namespace EPiServer.Build.Tasks.ChangeLog
{
    using System;
    using System.Collections.Specialized;
    using System.Data;
    using System.IO;
    using System.Collections;
    using System.Web;

    /// <summary>
    /// Very simple utility that creates HTML-file out of
    /// CVS log echoing.
    /// </summary>
    public class CvsChangeLog
    {
        public CvsChangeLog()
        {
        }

        /// <summary>
        /// Checks if datetime is within 15 minutes of eachother.
        /// </summary>
        /// <param name="obj1"></param>
        /// <param name="obj2"></param>
        /// <returns>True if the time difference is less than 15 minutes.</returns>
        private bool IsSameTimeSpan(object obj1, object obj2)
        {
            if ( (obj1 is System.DateTime) && (obj2 is System.DateTime) )
            {
                System.DateTime date1 = (System.DateTime)obj1;
                System.DateTime date2 = (System.DateTime)obj2;

                // Both values must be DateTime, so a DBNull or missing date never matches and
                // always starts a new entry. The test is strict, so two commits exactly 15 minutes
                // apart count as different entries.
                return Math.Abs(date1.Subtract(date2).TotalMinutes) < 15;
            }
            return false;
        }

        /// <summary>
        /// Converts raw CVS log data to changelog data
        /// </summary>
        /// <param name="data"></param>
        public void RawLog2ChangeLog( CvsDataSet data )
        {
            DataRow changeLogRow = null;
            data.ChangeLogFile.Clear();
            data.ChangeLog.Clear();

            DataView rawLogView = new DataView( data.RawLog );

            // After sort commits made by the same author are all together.
            // Further more all these commits are ordered by date.
            // Now it would be possible to group commits to same entry if
            //		similar comments.
            // Files must be sorted to keep changelog file list in alphabetical order.
            rawLogView.Sort = "Author ASC,Date DESC,Comment ASC,FileName ASC,FileRevision ASC";

            foreach( DataRowView rowView in rawLogView )
            {
                // Ignore hidden files
                if( rowView["FileName"] == null || ((string)rowView["FileName"]).IndexOf ("/.") > 0)
                {
                    // A hidden file also ends the current entry, so the next visible file always
                    // opens a new entry even when its comment matches.
                    changeLogRow = null;
                }
                else
                {
                    // A new changelog entry starts when the comment differs (case ignored), the
                    // author differs (case kept) or the date is 15 minutes or more from the
                    // entry's first commit. Each later file is compared with that first commit's
                    // date and not with the previous file, so the window never slides along a
                    // chain of commits.
                    if( changeLogRow == null ||
                        String.Compare( rowView["Comment"] as string, changeLogRow["Comment"] as string, true ) != 0 ||
                        String.Compare( rowView["Author"] as string, changeLogRow["Author"] as string ) != 0 ||
                        !IsSameTimeSpan( rowView["Date"], changeLogRow["Date"] )
                    )
                    {
                        changeLogRow = data.ChangeLog.NewRow();
                        changeLogRow["Date"] = rowView["Date"];
                        changeLogRow["Author"] = rowView["Author"];
                        changeLogRow["Comment"] = rowView["Comment"];
                        changeLogRow["SymbolicNames"] = rowView["SymbolicNames"];
                        data.ChangeLog.Rows.Add( changeLogRow );
                    }

                    DataRow changeLogFileRow = data.ChangeLogFile.NewRow();
                    changeLogFileRow["FileName"] = rowView["FileName"];
                    changeLogFileRow["FileRevision"] = rowView["FileRevision"];
                    changeLogFileRow["FileBranch"] = GetBranch( rowView );
                    // The ID is read from the row after it was added to the table, which is where
                    // an auto-increment key would be filled in.
                    changeLogFileRow["ChangeLogID"] = changeLogRow["ID"];
                    changeLogFileRow["ModuleName"] = rowView["ModuleName"];
                    data.ChangeLogFile.Rows.Add( changeLogFileRow );
                }
            }
        }

        /// <summary>
        /// Converst changeLog to HTML-format.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="html"></param>
        public void ChangeLog2Html(CvsDataSet data, StreamWriter html, string viewCvsUrl, bool showDetails, string cvsRoot, bool showBranches)
        {
            bool changeLogItemFound = false;
            DataView changeLogView = new DataView( data.ChangeLog );
            changeLogView.Sort = "Date DESC";

            html.WriteLine( "<table>" );
            foreach( DataRowView logRow in changeLogView )
            {
                string comment = logRow["Comment"] as string;
                if (comment == null)
                    continue;

                if (!showDetails)
                {
                    //remove all comments in /*comments*/ format
                    while (comment.IndexOf("/*") >= 0)
                        comment = RemoveHiddenComments(comment);

                }

                // Do not show entry if comment is empty after hidden comments are removed
                if (comment.Trim().Length == 0)
                    continue;


                // The ChangeLogID relation links each entry to its file rows; copying them into an
                // ArrayList allows branch rows to be removed without touching the DataSet.
                ArrayList logFileRows = new ArrayList(logRow.Row.GetChildRows( "ChangeLogID" ) );
                if (!showBranches)
                {
                    // Remove all branch changes
                    for (int i=0 ; i<logFileRows.Count ; i++)
                    {
                        DataRow rowForRemove = (DataRow) logFileRows[i];
                        string version = rowForRemove["FileRevision"] as string;
                        if (version == null)
                            continue;

                        // if there is only one dot (trunk revision) - keep row
                        if (version.IndexOf('.') == version.LastIndexOf('.'))
                            continue;

                        // remove from collection, decrement loop counter
                        logFileRows.RemoveAt(i);
                        // Stepping back keeps the index on the item that moved into the removed
                        // slot, so no row is skipped.
                        i--;
                    }

                    // if all files was removed skip this row
                    if (logFileRows.Count == 0)
                        continue;
                }


                changeLogItemFound = true;


                html.WriteLine( "<tr>" );
                html.WriteLine( "<td colspan=2>&nbsp;</td>" );
                html.WriteLine( "</tr>" );
                html.WriteLine( "<tr>" );
                html.WriteLine( "<td><b>Date</b></td>" );
                html.WriteLine( "<td>" + logRow["Date"] + "</td>" );
                html.WriteLine( "</tr>" );
                if (showDetails)
                {
                    html.WriteLine( "<tr>" );
                    html.WriteLine( "<td><b>Author</b></td>" );
                    html.WriteLine( "<td>" + logRow["Author"] + "</td>" );
                    html.WriteLine( "</tr>" );
                }
                html.WriteLine( "<tr>" );
                html.WriteLine( "<td><b>Description</b></td>" );
                // Only the comment is HTML-encoded; dates, author names, file names and links are
                // written as they are.
                html.WriteLine( "<td>" + HttpUtility.HtmlEncode( comment ) + "</td>" );
                html.WriteLine( "</tr>" );

                StringCollection files = new StringCollection();
                foreach( DataRow fileRow in logFileRows )
                {
                    string fileName = fileRow["FileName"] as string;
                    string moduleName = fileRow["ModuleName"].ToString();

                    //strip of leading module name + slash, for stylized link text
                    if (fileName.StartsWith(moduleName))
                        fileName = fileName.Substring(moduleName.Length+1);


                    // Ignore project files unless showing details
                    if (!showDetails )
                    {
                        if (fileName.IndexOf(".csproj")>0) continue;
                        if (fileName.IndexOf("AssemblyInfo.cs")>=0) continue;
                        // Outside details mode, code and resource files appear as dotted names,
                        // e.g. "Ctl/Foo.cs" becomes "Ctl.Foo". Page and control paths keep their
                        // slashes, and other files, such as stylesheets, keep their names.
                        if (fileName.EndsWith(".cs") || fileName.EndsWith(".resx"))
                        {
                            fileName = fileName.Replace(".cs","");
                            fileName = fileName.Replace(".resx","");
                            if (fileName.IndexOf(".aspx") < 0 && fileName.IndexOf(".ascx") < 0)
                                fileName = fileName.Replace("/",".").Replace("\\",".");
                        }
                    }

                    // Do not show same file several times if not showing details
                    if (!showDetails && files.Contains(fileName))
                        continue;
                    files.Add( fileName );

                    // The nested table opens at the first listed file, so an entry whose files
                    // were all skipped gets no "Changed items" row; the check below closes it only
                    // in that same case.
                    if (files.Count == 1)
                    {
                        html.WriteLine( "<tr>" );
                        html.WriteLine( "<td valign=top><b>Changed items</b></td>" );
                        html.WriteLine( "<td>" );
                        html.WriteLine( "<table>" );
                    }

                    html.WriteLine( "<tr>" );
                    if (viewCvsUrl!=null && showDetails)
                    {
                        html.WriteLine( "<td>" );
                        html.WriteLine( "<a href=\"" + viewCvsUrl + "/" + moduleName + "/" + fileName + "\">" );
                        html.WriteLine( moduleName+"/"+fileName );
                        html.WriteLine( "</a>" );
                        html.WriteLine( "</td>" );
                        html.WriteLine( "<td>" );
                        html.WriteLine( "<a href=\"" + viewCvsUrl + "/" + moduleName + "/" + fileName + "?rev=" + fileRow["FileRevision"] + "&root=" + cvsRoot + "&view=markup\">" );
                        html.WriteLine( fileRow["FileRevision"] );
                        html.WriteLine( "</a>" );
                        html.WriteLine( "</td>" );

                        if ((string)fileRow["FileRevision"] != "1.1")
                        {
                            // Show diff link if file revision is higher than 1.1 as
                            //		1.1 means that this file was just added to repository
                            //		and there are no changes to show.

                            html.WriteLine( "<td>" );

                            string fileRev = (string)fileRow["FileRevision"];
                            string fileRev1;
                            if (fileRev.EndsWith(".1"))
                            {
                                fileRev1 = fileRev.Substring(0, fileRev.LastIndexOf("."));
                                fileRev1 = fileRev1.Substring(0, fileRev1.LastIndexOf("."));
                            }
                            else
                            {
                                int number = int.Parse(fileRev.Substring (fileRev.LastIndexOf(".") +1 ));
                                fileRev1 = fileRev.Substring(0, fileRev.LastIndexOf(".")+1) + (number-1).ToString();
                            }
                            html.WriteLine( "<a href=\"" + viewCvsUrl + "/" + moduleName + "/" + fileName + ".diff?r1=" + fileRev1 + "&r2=" + fileRow["FileRevision"] + "&root=" + cvsRoot + "\">" );
                            html.WriteLine( fileRev1 + "=>" + fileRow["FileRevision"] );
                            html.WriteLine( "</a>" );
                            html.WriteLine( "</td>" );
                        }
                        
                        if (!fileRow.IsNull("FileBranch") && ((string)fileRow["FileBranch"]).Length > 0)
                        {
                            html.WriteLine("<td><b>");
                            html.WriteLine( fileRow["FileBranch"] );
                            html.WriteLine("</b></td>");
                        }
                    }
                    else
                    {
                        html.WriteLine( "<td>" );
                        html.WriteLine( fileName );
                        html.WriteLine( "</td>" );
                    }
                    html.WriteLine( "</tr>" );
                }
                if (files.Count > 0)
                {
                    html.WriteLine("</table>");
                    html.WriteLine("</td>");
                    html.WriteLine("</tr>");
                }
            }
            html.WriteLine( "</table>" );

            // Set only when at least one entry survives the comment and branch filters.
            if (!changeLogItemFound)
                html.WriteLine( "<br><b>No changes was found</b><br>" );
        }

        /// <summary>
        /// Removes comment blocks that should be handled as hidden commens in /*commen*/ format.
        /// </summary>
        /// <param name="comment"></param>
        /// <returns></returns>
        private string RemoveHiddenComments(string comment)
        {
            string retVal = string.Empty;
            int start = comment.IndexOf("/*");
            int end = comment.IndexOf("*/", start + 2);
            // An unclosed block removes everything to the end of the comment.
            if (end < 0)
                end = comment.Length;
            else
                end += 2;
            // A block at position 0 leaves no leading text.
            if (start > 0)
                retVal += comment.Substring(0, start);
            if (end < comment.Length)
                retVal += comment.Substring(end);

            return retVal;
        }

        /// <summary>
        /// Analyses file channge row and determines for which branch file version belongs to
        /// </summary>
        /// <param name="row"></param>
        /// <returns></returns>
        private string GetBranch(DataRowView row)
        {
            if (!row.Row.IsNull("SymbolicNames"))
            {
                string versions = row["SymbolicNames"].ToString();
                // Each line is expected as "name: revision"; a line without a colon makes the [1]
                // index throw.
                string[] branches = versions.Split('\n');
                foreach (string branch in branches)
                {
                    if (branch.Length == 0)
                        continue;

                    string[] branchParts = branch.Split(':');
                    // The first symbolic name that matches wins, so line order decides the branch
                    // name.
                    if (IsMemberOfBranch(row["FileRevision"].ToString(), branchParts[1].Trim()))
                        return branchParts[0].Trim();
                }
            }

            return null;
        }

        private bool IsMemberOfBranch(string fileStringVersion, string branchStringVersion)
        {
            if (fileStringVersion.IndexOf(".") < 0 || branchStringVersion.IndexOf(".")<0)
                return false;

            // CVS version works in a way that last dot + number is branch version
            // f.ex. 1.2.3.4 => branch tag = 1.2.3  version = 4
            // mid branch version have one 0 in it like 1.2.0.1.2.3.4

            if (branchStringVersion.IndexOf(".0.") > 0)
            {
                // This is mid branch version. Remove 0.
                branchStringVersion = branchStringVersion.Substring(0, branchStringVersion.IndexOf(".0.")) +
                    branchStringVersion.Substring(branchStringVersion.IndexOf(".0.")+2);
            }



            if (fileStringVersion.StartsWith(branchStringVersion + "."))
            {
                return fileStringVersion.Substring (branchStringVersion.Length+1).IndexOf (".") < 0;
            }

            return false;
        }
    }
}

/*
 * Calculates the next Build and Revision numbers, passing Major and Minor through unchanged. When
 * LastReleaseDate is given, Build is the number of whole days from that date to today. If that
 * equals the incoming Build, Revision goes up by one; otherwise Build takes the new value and
 * Revision resets to 0. Without a date, only Revision is incremented.
 */
using System;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;

namespace EPiServer.Build.Tasks
{
	public class NewVersion : Task
	{
		public NewVersion()
		{
			// MinValue marks "no release date given" and selects the revision-only branch in
			// Execute.
			_lastReleaseDate = DateTime.MinValue;
		}

		public override bool Execute()
		{
			if(LastReleaseDate != DateTime.MinValue)
			{
				// Today is midnight, so a time part in LastReleaseDate makes the span fractional
				// and the cast truncates it: a release 10 days ago at 18:00 gives 9.25 days, so
				// Build 9.
				TimeSpan difference = DateTime.Today.Subtract( LastReleaseDate );
				int newBuild = (int)difference.TotalDays;

				// With Build 10 and Revision 3 coming in, a computed 10 gives Revision 4, while a
				// computed 11 gives Build 11 and Revision 0.
				if( newBuild == Build  )
				{
					this.Revision += 1;
					this.Log.LogMessage( MessageImportance.Low, "Revision incremented by one to {0}", this.Revision );
				}
				else {
					Build = newBuild;
					this.Revision = 0;
					this.Log.LogMessage( MessageImportance.Low, "Build calculated as the number of days since {0:d}, revision reset to 0.", LastReleaseDate.Date );
				}
			}
			else {
                this.Revision += 1;
				this.Log.LogMessage( MessageImportance.Low, "Revision incremented by 1" );
			}

			this.Log.LogMessage( MessageImportance.Normal, "New Revision {0}", this.Revision );
            return true;
		}

		private int _build;
		[Required][Output]
		public int Build
		{
            get {
                return this._build;
            }
            set {
                this._build = value;
            }
		}

		private DateTime _lastReleaseDate;
		public DateTime LastReleaseDate
		{
            get
            {
                return this._lastReleaseDate;
            }
            set {
                this._lastReleaseDate = value;
            }
		}

		/// <summary>
		/// Major and Minor are required and declared as outputs, but Execute never changes them.
		/// </summary>
		private int _major;
		[Required][Output]
		public int Major
		{
            get
            {
                return this._major;
            }
            set
            {
                this._major = value;
            }
		}

		private int _minor;
		[Required][Output]
		public int Minor
		{
            get
            {
                return this._minor;
            }
            set
            {
                this._minor = value;
            }
		}

		/// <summary>
		/// Not required; when unset it is 0, so the first increment yields 1.
		/// </summary>
		private int _revision;
		[Output]
		public int Revision
		{
            get
            {
                return this._revision;
            }
            set
            {
                this._revision = value;
            }
		}
	}
}

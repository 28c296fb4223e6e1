/*
 * Looks up the most recently finished build of a Team Foundation Server team project and returns
 * its drop location, URI, build number and definition name as task outputs. Execute connects to
 * the collection at TeamFoundationServer, builds a query from the optional filters and takes the
 * first result. When no build matches, it sets no outputs and fails the task.
 */
using System;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Build.Client;

namespace EPiServer.Build.TfsTasks
{
	public class FindDropLocation : Task
	{
		#region Properties

		[Required]
		public string TeamFoundationServer {
			get;
			set;
		}

		[Required]
		public string TeamProjectName {
			get;
			set;
		}

		public string BuildNumberFilter {
			get;
			set;
		}

		public string BuildDefinitionNameFilter {
			get;
			set;
		}

		[Output]
		public string DropLocation {
			get;
			private set;
		}

		[Output]
		public string BuildUri {
			get;
			private set;
		}

		[Output]
		public string BuildNumber {
			get;
			private set;
		}

		[Output]
		public string BuildType {
			get;
			private set;
		}

		#endregion

		#region Protected methods

		private T GetTeamFoundationServerService<T>() {
			TfsConnection connection = TfsTeamProjectCollectionFactory.GetTeamProjectCollection(new Uri(TeamFoundationServer));
			return connection.GetService<T>();
		}

		#endregion

		#region Overrides

		public override bool Execute()
		{
			IBuildServer buildServer = GetTeamFoundationServerService<IBuildServer>();

			// Build detail specification
			IBuildDetailSpec buildDetailSpec;

			// Do we want a specific build definition?
			if(null == BuildDefinitionNameFilter)
				buildDetailSpec = buildServer.CreateBuildDetailSpec(TeamProjectName);
			else
			{
				buildDetailSpec = buildServer.CreateBuildDetailSpec(
					buildServer.CreateBuildDefinitionSpec(TeamProjectName, BuildDefinitionNameFilter)
					);
				// Only successful or partly successful builds count. This status filter applies
				// only when a definition name is given.
				buildDetailSpec.Status = BuildStatus.Succeeded | BuildStatus.PartiallySucceeded;
			}
			// One build per definition, ordered newest finish time first, so element 0 below is
			// the latest match.
			buildDetailSpec.MaxBuildsPerDefinition = 1;

			// Only a specific build number?
			if(null != BuildNumberFilter)
				buildDetailSpec.BuildNumber = BuildNumberFilter;

			buildDetailSpec.QueryOrder = BuildQueryOrder.FinishTimeDescending;

			// Query the server with the specification
			IBuildQueryResult results = buildServer.QueryBuilds(buildDetailSpec);
			IBuildDetail[] details = results.Builds;
			if (details.Length > 0)
			{
				DropLocation = details[0].DropLocation;
				BuildUri = details[0].Uri.ToString();
				BuildType = details[0].BuildDefinition.Name;
				BuildNumber = details[0].BuildNumber;
				return true;
			}
			return false;
		}

		#endregion
	}
}

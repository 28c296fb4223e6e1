/*
 * Queues a build on a Team Foundation Server. Execute connects to the project collection at
 * TeamFoundationServerUrl, looks up the build definition by TeamProject and BuildTypeName, and
 * creates a request from it. When MSBuildArguments is set, it replaces the MSBuild arguments in
 * the request's process parameters before queuing, then logs the definition name and the build
 * controller that received the build.
 */
using System;
using System.Collections.Generic;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Microsoft.TeamFoundation.Build.Client;
using Microsoft.TeamFoundation.Build.Workflow;
using Microsoft.TeamFoundation.Client;

namespace EPiServer.Build.Tasks
{
    public class QueueBuild : Task
    {
        private string _teamFoundationServerUrl;
        private string _teamProject;
        private string _buildTypeName;
        private string _msbuildArguments;

        [Required]
        public string TeamFoundationServerUrl
        {
            get
            {
                return _teamFoundationServerUrl;
            }

            set
            {
                _teamFoundationServerUrl = value;
            }
        }

        [Required]
        public string TeamProject
        {
            get
            {
                return _teamProject;
            }

            set
            {
                _teamProject = value;
            }
        }

        [Required]
        public string BuildTypeName
        {
            get
            {
                return _buildTypeName;
            }

            set
            {
                _buildTypeName = value;
            }
        }

        /// <summary>
        /// Older name for MSBuildArguments; both properties read and write the same field.
        /// </summary>
        [Obsolete("Use MSBuildArguments instead")]
        public string MSBuildProperties
        {
            get { return MSBuildArguments; }
            set { MSBuildArguments = value; }
        }

        public string MSBuildArguments
        {
            get { return _msbuildArguments; }
            set { _msbuildArguments = value; }
        }


        public override bool Execute()
        {
            // Connection, lookup and queuing errors are not caught here, so they propagate out of
            // Execute.
            TfsConnection tfsConnection = TfsTeamProjectCollectionFactory.GetTeamProjectCollection(new Uri(this.TeamFoundationServerUrl));
            IBuildServer buildServer = tfsConnection.GetService<IBuildServer>();
            IBuildDefinition definition = buildServer.GetBuildDefinition(this.TeamProject, this.BuildTypeName);
            IBuildRequest request = definition.CreateBuildRequest();

            // When empty or null, the definition's own process parameters go out unchanged.
            if (!string.IsNullOrEmpty(this.MSBuildArguments))
            {
                request.ProcessParameters = UpdateMSBuildArguments(request.ProcessParameters, this.MSBuildArguments);    
            }

            IQueuedBuild queuedBuild = buildServer.QueueBuild(request);

            // The message shows the arguments passed to the task, which are empty when the
            // definition's own arguments were used.
            Log.LogMessage("Build of type '{0}' was queued on build controller {1} with the following MSBuild arguments '{2}'", definition.Name, queuedBuild.BuildController.Name, this.MSBuildArguments);

            return true;
        }

        /// <summary>
        /// Deserializes the workflow process parameters, sets the standard MSBuildArguments entry,
        /// replacing any value from the definition rather than appending to it, and serializes the
        /// dictionary back for the request.
        /// </summary>
        private static string UpdateMSBuildArguments(string processParameters, string msbuildArguments)
        {
            IDictionary<string, object> parameters = WorkflowHelpers.DeserializeProcessParameters(processParameters);
            parameters[ProcessParameterMetadata.StandardParameterNames.MSBuildArguments] = msbuildArguments;
            return WorkflowHelpers.SerializeProcessParameters(parameters);
        }

    }
}

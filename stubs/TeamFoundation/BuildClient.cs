// Stand-in for the Team Foundation build client and its build server: definitions, builds and
// queued requests live in the XML store file, for example
// <tfs><project name="Site">
//   <definition name="Site-Main" controller="Controller1" processParameters="..." />
//   <build id="7" definition="Site-Main" number="Site-Main_20261201.2" status="Succeeded"
//          finished="2026-12-01T10:00:00" drop="/drops/Site-Main/Site-Main_20261201.2" />
// </project></tfs>
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.TeamFoundation.Build.Client
{
	/// <summary>
	/// The status of a build.
	/// </summary>
	[Flags]
	public enum BuildStatus
	{
		None = 0,
		InProgress = 1,
		Succeeded = 2,
		PartiallySucceeded = 4,
		Failed = 8,
		Stopped = 16,
		NotStarted = 32,
		All = 63
	}

	/// <summary>
	/// The order of the builds a query returns.
	/// </summary>
	public enum BuildQueryOrder
	{
		FinishTimeAscending,
		FinishTimeDescending
	}

	/// <summary>
	/// The build server of a collection.
	/// </summary>
	public interface IBuildServer
	{
		IBuildDetailSpec CreateBuildDetailSpec(string teamProject);
		IBuildDetailSpec CreateBuildDetailSpec(IBuildDefinitionSpec definitionSpec);
		IBuildDefinitionSpec CreateBuildDefinitionSpec(string teamProject, string definitionName);
		IBuildQueryResult QueryBuilds(IBuildDetailSpec buildDetailSpec);
		IBuildDefinition GetBuildDefinition(string teamProject, string name);
		IQueuedBuild QueueBuild(IBuildRequest request);
	}

	/// <summary>
	/// Selects a build definition.
	/// </summary>
	public interface IBuildDefinitionSpec
	{
		string TeamProject { get; }
		string Name { get; }
	}

	/// <summary>
	/// Selects builds.
	/// </summary>
	public interface IBuildDetailSpec
	{
		BuildStatus Status { get; set; }
		int MaxBuildsPerDefinition { get; set; }
		string BuildNumber { get; set; }
		BuildQueryOrder QueryOrder { get; set; }
	}

	/// <summary>
	/// The builds a query found.
	/// </summary>
	public interface IBuildQueryResult
	{
		IBuildDetail[] Builds { get; }
	}

	/// <summary>
	/// A build.
	/// </summary>
	public interface IBuildDetail
	{
		string DropLocation { get; }
		Uri Uri { get; }
		IBuildDefinition BuildDefinition { get; }
		string BuildNumber { get; }
	}

	/// <summary>
	/// A build definition.
	/// </summary>
	public interface IBuildDefinition
	{
		string Name { get; }
		IBuildRequest CreateBuildRequest();
	}

	/// <summary>
	/// A request to queue a build of a definition.
	/// </summary>
	public interface IBuildRequest
	{
		string ProcessParameters { get; set; }
	}

	/// <summary>
	/// A queued build.
	/// </summary>
	public interface IQueuedBuild
	{
		IBuildController BuildController { get; }
	}

	/// <summary>
	/// A build controller.
	/// </summary>
	public interface IBuildController
	{
		string Name { get; }
	}

	internal class BuildServer : IBuildServer
	{
		private string _storeFile;

		internal BuildServer(string storeFile)
		{
			_storeFile = storeFile;
		}

		public IBuildDetailSpec CreateBuildDetailSpec(string teamProject)
		{
			return new BuildSpec(teamProject, null);
		}

		public IBuildDetailSpec CreateBuildDetailSpec(IBuildDefinitionSpec definitionSpec)
		{
			return new BuildSpec(definitionSpec.TeamProject, definitionSpec.Name);
		}

		public IBuildDefinitionSpec CreateBuildDefinitionSpec(string teamProject, string definitionName)
		{
			return new BuildSpec(teamProject, definitionName);
		}

		public IBuildQueryResult QueryBuilds(IBuildDetailSpec buildDetailSpec)
		{
			BuildSpec spec = (BuildSpec)buildDetailSpec;
			XElement project = Project(XDocument.Load(_storeFile), spec.TeamProject);
			IEnumerable<XElement> builds = project.Elements("build").Where(b =>
				(spec.Name == null || (string)b.Attribute("definition") == spec.Name) &&
				(spec.Status & (BuildStatus)Enum.Parse(typeof(BuildStatus), (string)b.Attribute("status"))) != 0 &&
				(spec.BuildNumber == null || (string)b.Attribute("number") == spec.BuildNumber));
			builds = spec.QueryOrder == BuildQueryOrder.FinishTimeDescending
				? builds.OrderByDescending(b => (DateTime)b.Attribute("finished"))
				: builds.OrderBy(b => (DateTime)b.Attribute("finished"));

			Dictionary<string, int> perDefinition = new Dictionary<string, int>();
			List<IBuildDetail> found = new List<IBuildDetail>();
			foreach (XElement build in builds)
			{
				string definition = (string)build.Attribute("definition");
				int count;
				perDefinition.TryGetValue(definition, out count);
				perDefinition[definition] = count + 1;
				if (count < spec.MaxBuildsPerDefinition)
					found.Add(new BuildDetail(build, Definition(project, definition)));
			}
			return new BuildQueryResult(found.ToArray());
		}

		public IBuildDefinition GetBuildDefinition(string teamProject, string name)
		{
			return Definition(Project(XDocument.Load(_storeFile), teamProject), name);
		}

		/// <summary>
		/// The real build server hands a request to a build controller, which later runs it, and
		/// the run then shows up in build queries. This stub only appends a queued element with the
		/// definition, controller and process parameters to the store file. The request therefore
		/// never becomes a build element, and QueryBuilds never returns it.
		/// </summary>
		public IQueuedBuild QueueBuild(IBuildRequest request)
		{
			BuildRequest buildRequest = (BuildRequest)request;
			XDocument store = XDocument.Load(_storeFile);
			Project(store, buildRequest.Definition.TeamProject).Add(new XElement("queued",
				new XAttribute("definition", buildRequest.Definition.Name),
				new XAttribute("controller", buildRequest.Definition.Controller),
				new XAttribute("processParameters", buildRequest.ProcessParameters ?? string.Empty)));
			store.Save(_storeFile);
			return new QueuedBuild(buildRequest.Definition.Controller);
		}

		private static XElement Project(XDocument store, string teamProject)
		{
			XElement project = store.Root.Elements("project").FirstOrDefault(p => (string)p.Attribute("name") == teamProject);
			if (project == null)
				throw new InvalidOperationException("No such team project: " + teamProject);
			return project;
		}

		private static BuildDefinition Definition(XElement project, string name)
		{
			XElement definition = project.Elements("definition").FirstOrDefault(d => (string)d.Attribute("name") == name);
			if (definition == null)
				throw new InvalidOperationException("No such build definition: " + name);
			return new BuildDefinition((string)project.Attribute("name"), name, (string)definition.Attribute("controller"), (string)definition.Attribute("processParameters"));
		}
	}

	internal class BuildSpec : IBuildDefinitionSpec, IBuildDetailSpec
	{
		internal BuildSpec(string teamProject, string name)
		{
			TeamProject = teamProject;
			Name = name;
			Status = BuildStatus.All;
			MaxBuildsPerDefinition = int.MaxValue;
		}

		public string TeamProject { get; private set; }
		public string Name { get; private set; }
		public BuildStatus Status { get; set; }
		public int MaxBuildsPerDefinition { get; set; }
		public string BuildNumber { get; set; }
		public BuildQueryOrder QueryOrder { get; set; }
	}

	internal class BuildQueryResult : IBuildQueryResult
	{
		internal BuildQueryResult(IBuildDetail[] builds)
		{
			Builds = builds;
		}

		public IBuildDetail[] Builds { get; private set; }
	}

	internal class BuildDetail : IBuildDetail
	{
		internal BuildDetail(XElement build, IBuildDefinition definition)
		{
			DropLocation = (string)build.Attribute("drop");
			Uri = new Uri("vstfs:///Build/Build/" + (string)build.Attribute("id"));
			BuildDefinition = definition;
			BuildNumber = (string)build.Attribute("number");
		}

		public string DropLocation { get; private set; }
		public Uri Uri { get; private set; }
		public IBuildDefinition BuildDefinition { get; private set; }
		public string BuildNumber { get; private set; }
	}

	internal class BuildDefinition : IBuildDefinition
	{
		internal BuildDefinition(string teamProject, string name, string controller, string processParameters)
		{
			TeamProject = teamProject;
			Name = name;
			Controller = controller;
			ProcessParameters = processParameters;
		}

		public string TeamProject { get; private set; }
		public string Name { get; private set; }
		public string Controller { get; private set; }
		public string ProcessParameters { get; private set; }

		public IBuildRequest CreateBuildRequest()
		{
			return new BuildRequest(this);
		}
	}

	internal class BuildRequest : IBuildRequest
	{
		internal BuildRequest(BuildDefinition definition)
		{
			Definition = definition;
			ProcessParameters = definition.ProcessParameters;
		}

		public BuildDefinition Definition { get; private set; }
		public string ProcessParameters { get; set; }
	}

	internal class QueuedBuild : IQueuedBuild, IBuildController
	{
		internal QueuedBuild(string controller)
		{
			Name = controller;
		}

		public IBuildController BuildController
		{
			get { return this; }
		}

		public string Name { get; private set; }
	}
}

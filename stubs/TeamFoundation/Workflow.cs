// Stand-in for the Team Foundation build workflow helpers: process parameters as a plain XML text.
using System.Collections.Generic;
using System.Xml.Linq;

namespace Microsoft.TeamFoundation.Build.Workflow
{
	/// <summary>
	/// Serialises the process parameters of a build.
	/// </summary>
	public static class WorkflowHelpers
	{
		/// <summary>
		/// Reads the parameters from their text; an empty text gives no parameters.
		/// </summary>
		public static IDictionary<string, object> DeserializeProcessParameters(string processParameters)
		{
			Dictionary<string, object> parameters = new Dictionary<string, object>();
			if (string.IsNullOrEmpty(processParameters))
				return parameters;
			foreach (XElement parameter in XElement.Parse(processParameters).Elements("Parameter"))
			{
				parameters[(string)parameter.Attribute("Name")] = parameter.Value;
			}
			return parameters;
		}

		/// <summary>
		/// Writes the parameters to a text.
		/// </summary>
		public static string SerializeProcessParameters(IDictionary<string, object> parameters)
		{
			XElement root = new XElement("ProcessParameters");
			foreach (KeyValuePair<string, object> parameter in parameters)
			{
				root.Add(new XElement("Parameter", new XAttribute("Name", parameter.Key), parameter.Value));
			}
			return root.ToString(SaveOptions.DisableFormatting);
		}
	}

	/// <summary>
	/// Names of the process parameters.
	/// </summary>
	public static class ProcessParameterMetadata
	{
		/// <summary>
		/// Names of the standard process parameters.
		/// </summary>
		public static class StandardParameterNames
		{
			/// <summary>
			/// The arguments handed to MSBuild.
			/// </summary>
			public const string MSBuildArguments = "MSBuildArguments";
		}
	}
}

/*
 * Supplies a WiX preprocessor function under the epi prefix: EvaluateFunction routes epi GetGuid
 * calls to GetGuid, which joins the arguments with dots, hashes the result into a deterministic
 * GUID, and returns it in upper-case D format.
 */
using System;
using System.Xml.Schema;
using Microsoft.Tools.WindowsInstallerXml;

namespace EPiServer.Build.Tools.WiX
{
	/// <summary>
	/// A preprocessor to provide common functionality used in EPiServer installers
	/// </summary>
	public class EPiPreprocessorExtension : PreprocessorExtension
	{
		private static string[] _prefixes = { "epi" };

		public override string[] Prefixes
		{
			get { return _prefixes; }
		}

		public override string EvaluateFunction(string prefix, string function, string[] args)
		{
			string result = null;
			switch (prefix)
			{
				case "epi":
					switch (function)
					{
						case "GetGuid":
							result = this.GetGuid(args);
							break;
						default:
							break;
					}
					break;
			}
			// Unknown prefixes or function names leave result null.
			return result;
		}

		private string GetGuid(string[] args)
		{
			Guid guid = GuidExtension.CreateDeterministicGuid(string.Join(".", args));
			return guid.ToString("D").ToUpperInvariant();
		}
	}
}

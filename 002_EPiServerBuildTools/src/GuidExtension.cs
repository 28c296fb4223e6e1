using System;
using System.Security.Cryptography;
using System.Text;

namespace EPiServer.Build.Tools
{
	/// <summary>
	/// GuidExtensions class providing common functional guid manipulation
	/// </summary>
	public static class GuidExtension
	{
		/// <summary>
		/// Create a deterministic GUID based on an input string
		/// </summary>
		/// <param name="input">Input string</param>
		/// <returns>A deterministic GUID</returns>
		public static Guid CreateDeterministicGuid(string input)
		{
			//convert the input string to a byte array
			byte[] inputBytes = System.Text.Encoding.Default.GetBytes(input);

			//create an instance of MD5
			using (MD5CryptoServiceProvider md5Hasher = new MD5CryptoServiceProvider())
			{
				//hash the input
				byte[] hashedBytes = md5Hasher.ComputeHash(inputBytes);

				// The 16-byte MD5 hash fills the Guid directly; the same input text always gives the
				// same Guid.
				return new Guid(hashedBytes);
			}
		}
	}
}

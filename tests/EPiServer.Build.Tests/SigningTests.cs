/*
 * Checks the two signing tasks against real command-line tools. For strong names, a delay-signed
 * assembly is re-signed from an sn key container, and for Authenticode, a compiled DLL is signed
 * with an OpenSSL certificate found by its SHA-1 thumbprint. The tasks run the tools from the
 * repository's stubs/bin folder, given as FrameworkSdkDir, and pass extra environment variables
 * through to them.
 */
using System;
using System.IO;
using EPiServer.Build.Tasks;
using Microsoft.Build.Utilities;
using Xunit;

namespace EPiServer.Build.Tests
{
	public class SigningTests
	{
		private TestEngine engine = new TestEngine();
		private string dir = TestFiles.NewFolder();
		private string tools = Path.Combine(TestFiles.Root(), "stubs", "bin");

		[Fact]
		public void SignAssemblyResignsFromTheKeyContainer()
		{
			// Mono's sn keeps its key containers under HOME, so the test gives it one of its own.
			string home = Path.Combine(dir, "home");
			Directory.CreateDirectory(home);
			// Makes a key pair, installs it in the EPiServerProduct container and exports only its
			// public key. The assembly can then be delay-signed with that public key alone.
			TestFiles.Run("sn", "-q -k key.snk", dir, home);
			TestFiles.Run("sn", "-q -i key.snk EPiServerProduct", dir, home);
			TestFiles.Run("sn", "-q -pc EPiServerProduct public.snk", dir, home);
			string assembly = TestFiles.Compile(dir, "Signed", "public class A { }", "-keyfile:" + Path.Combine(dir, "public.snk") + " -delaysign+");
			// A delay-signed assembly fails verification, so Run throws.
			Assert.Throws<InvalidOperationException>(() => TestFiles.Run("sn", "-q -v " + assembly, dir, home));

			// HOME is passed on to the tool so it finds the container made above under the test's
			// own home folder.
			SignAssembly task = new SignAssembly { BuildEngine = engine, FrameworkSdkDir = tools, Assemblies = new[] { new TaskItem(assembly) }, EnvironmentVariables = new[] { "HOME=" + home } };
			Assert.True(task.Execute());
			TestFiles.Run("sn", "-q -v " + assembly, dir, home);
		}

		[Fact]
		public void SignFilesSignsWithTheMatchingCertificateAndKeepsFailures()
		{
			TestFiles.Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 2 -subj /CN=Test", dir);
			TestFiles.Run("openssl", "pkcs12 -export -in cert.pem -inkey key.pem -out cert.pfx -passout pass:", dir);
			// The fingerprint line has the form name=AA:BB:..., so the text after '=' with its
			// colons removed gives the thumbprint.
			string thumbprint = TestFiles.Run("openssl", "x509 -in cert.pem -noout -fingerprint -sha1", dir).Split('=')[1].Replace(":", "").Trim();
			string file = TestFiles.Compile(dir, "ToSign", "public class A { }");
			string notPe = TestFiles.Write(dir, "NotPe.dll", "text");

			SignFiles task = new SignFiles { BuildEngine = engine, FrameworkSdkDir = tools, CertificateThumbprint = thumbprint, SigningTargets = new[] { new TaskItem(file) }, EnvironmentVariables = new[] { "SIGNTOOL_CERTS=" + dir } };
			Assert.True(task.Execute());
			// Extracting the signature only succeeds on a signed file; otherwise Run throws.
			TestFiles.Run("osslsigncode", "extract-signature -in ToSign.dll -out signature.der", dir);

			task.SigningTargets = new[] { new TaskItem(notPe), new TaskItem(file) };
			// A file that is not a PE image makes the whole run fail, and its path is named in the
			// logged errors.
			Assert.False(task.Execute());
			Assert.Contains("Failed to sign '" + notPe + "'.", engine.Errors);
		}
	}
}

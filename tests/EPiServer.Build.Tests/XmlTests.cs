/*
 * Runs the XML editing tasks (ModifyXml, ModifyInstallerXml, ModifyXml2), the XmlModifier
 * command-line entry point and the WiX preprocessor extension against small files in a temporary
 * folder. Each test writes a template or target and a modification file, runs the task and
 * compares the written file's OuterXml. The failure cases check that an invalid step leaves no
 * target, or an unchanged one.
 */
using System.IO;
using System.Linq;
using System.Xml;
using EPiServer.Build.Tasks;
using EPiServer.Build.Tools.WiX;
using EPiServer.Build.Tools.Xml;
using Xunit;

namespace EPiServer.Build.Tests
{
	public class XmlTests
	{
		private TestEngine engine = new TestEngine();
		private string dir = TestFiles.NewFolder();

		private static XmlDocument Load(string file)
		{
			XmlDocument document = new XmlDocument();
			document.Load(file);
			return document;
		}

		[Fact]
		public void ModifyXmlAddsAndSetsFromTheModificationFile()
		{
			string template = TestFiles.Write(dir, "web.template", "<configuration><appSettings /></configuration>");
			// The comment node must be skipped. add appends the inner element under the path, and
			// set writes an attribute.
			string modification = TestFiles.Write(dir, "web.mod", "<modifications><!-- c --><add path='/configuration/appSettings'><add key='a' value='1' /></add><set path='/configuration' name='version' value='2' /></modifications>");
			ModifyXml task = new ModifyXml { BuildEngine = engine, TemplateFile = template, ModificationFile = modification, TargetFile = Path.Combine(dir, "out/web.config") };

			Assert.True(task.Execute());
			Assert.Equal("<configuration version=\"2\"><appSettings><add key=\"a\" value=\"1\" /></appSettings></configuration>", Load(task.TargetFile).OuterXml);

			File.WriteAllText(task.TargetFile, "kept");
			Assert.True(task.Execute());
			// A second run leaves an existing target as it is.
			Assert.Equal("kept", File.ReadAllText(task.TargetFile));
		}

		[Fact]
		public void ModifyInstallerXmlMergesWithNamespaces()
		{
			string template = TestFiles.Write(dir, "web.template", "<configuration><e:site xmlns:e='urn:epi'><e:page name='start' /></e:site></configuration>");
			string modification = TestFiles.Write(dir, "web.mod", "<update><addBlock path='/configuration/e:site'><page name='news' __keyAttributes='name' /><page name='start' title='Home' __keyAttributes='name' /></addBlock><setAttribute path='/configuration/e:site' attributeName='id' attributeValue='7' /></update>");
			ModifyInstallerXml task = new ModifyInstallerXml { BuildEngine = engine, TemplateFile = template, ModificationFile = modification, TargetFile = Path.Combine(dir, "web.config"), Namespaces = "e=urn:epi" };

			Assert.True(task.Execute());
			// The page named start is matched by its name key and gains a title, while news is
			// added after it in the site's namespace. The __keyAttributes marker does not appear
			// in the output.
			Assert.Equal("<configuration><e:site xmlns:e=\"urn:epi\" id=\"7\"><e:page name=\"start\" title=\"Home\" /><page name=\"news\" xmlns=\"urn:epi\" /></e:site></configuration>", Load(task.TargetFile).OuterXml);

			File.WriteAllText(modification, "<update><setAttribute path='/configuration' attributeName='id' attributeValue='' /></update>");
			File.Delete(task.TargetFile);
			// An empty attributeValue makes the run fail, and no target file is written.
			Assert.False(task.Execute());
			Assert.False(File.Exists(task.TargetFile));
		}

		[Fact]
		public void ModifyXml2UpdatesTheTargetWithReplacesAndNamespaces()
		{
			string target = TestFiles.Write(dir, "web.config", "<configuration xmlns='urn:cfg'><site /><item><item /></item><item /></configuration>");
			// //c:item removes both the nested and the top-level items. The {URL} token is
			// replaced from Replaces, which is split at its first '=' so the value keeps "a=b".
			string modification = TestFiles.Write(dir, "web.mod", "<update><delete path='//c:item' /><addBlock path='/c:configuration/c:site'><page name='start' /></addBlock><setAttribute path='/c:configuration/c:site' attributeName='url' attributeValue='{URL}' /></update>");
			ModifyXml2 task = new ModifyXml2 { BuildEngine = engine, ModificationFile = modification, TargetFile = target, SkipIfUpToDate = false, Replaces = "{URL}=http://site.local/?a=b", Namespaces = "c=urn:cfg" };

			Assert.True(task.Execute());
			Assert.Equal("<configuration xmlns=\"urn:cfg\"><site url=\"http://site.local/?a=b\"><page name=\"start\" /></site></configuration>", Load(target).OuterXml);
		}

		[Fact]
		public void ModifyXml2FailsWhenTheModificationFails()
		{
			string target = TestFiles.Write(dir, "web.config", "<configuration />");
			string modification = TestFiles.Write(dir, "web.mod", "<update><setAttribute path='/configuration' attributeName='url' attributeValue='' /></update>");
			ModifyXml2 task = new ModifyXml2 { BuildEngine = engine, ModificationFile = modification, TargetFile = target, SkipIfUpToDate = false };

			Assert.False(task.Execute());
			// The one logged error names the modification file, and the target's text stays
			// exactly as it was.
			Assert.Contains("web.mod", engine.Errors.Single());
			Assert.Equal("<configuration />", File.ReadAllText(target));
		}

		[Fact]
		public void XmlModifierMainWritesTheTarget()
		{
			string template = TestFiles.Write(dir, "t.xml", "<root><a><a /></a><a /></root>");
			string modification = TestFiles.Write(dir, "m.xml", "<modifications defaultNamespace='urn:none'><remove path='//a' /></modifications>");
			Assert.Equal(0, XmlModifier.Main(new[] { template, modification, Path.Combine(dir, "target.xml") }));
			// Removing every a, nested ones included, leaves root written as an empty start and
			// end tag.
			Assert.Equal("<root></root>", Load(Path.Combine(dir, "target.xml")).OuterXml);

			File.WriteAllText(modification, "<broken");
			// A modification file that is not well-formed makes Main return 1 and write no target.
			Assert.Equal(1, XmlModifier.Main(new[] { template, modification, Path.Combine(dir, "other.xml") }));
			Assert.False(File.Exists(Path.Combine(dir, "other.xml")));
		}

		[Fact]
		public void WixFunctionGivesADeterministicGuid()
		{
			var preprocessor = new WiXEPiExtension().PreprocessorExtension;
			Assert.Equal(new[] { "epi" }, preprocessor.Prefixes);
			// Two arguments give a fixed GUID in uppercase. The next line shows they are joined
			// with a dot, so passing "Product.Component" as one argument gives the same value.
			Assert.Equal("EFD6AB44-C00A-C032-4ECB-5BA65081F13B", preprocessor.EvaluateFunction("epi", "GetGuid", new[] { "Product", "Component" }));
			Assert.Equal(preprocessor.EvaluateFunction("epi", "GetGuid", new[] { "Product.Component" }), preprocessor.EvaluateFunction("epi", "GetGuid", new[] { "Product", "Component" }));
			// An unknown function name gives null.
			Assert.Null(preprocessor.EvaluateFunction("epi", "Other", new string[0]));
		}
	}
}

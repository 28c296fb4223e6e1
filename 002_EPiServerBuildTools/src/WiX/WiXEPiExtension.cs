/*
 * Registers WiXEPiExtension as the assembly's default WiX extension, which exposes the epi
 * preprocessor functions to WiX builds.
 */
using Microsoft.Tools.WindowsInstallerXml;

[assembly: AssemblyDefaultWixExtension(typeof(EPiServer.Build.Tools.WiX.WiXEPiExtension))]

namespace EPiServer.Build.Tools.WiX
{
    /// <summary>
    /// Extension for use with EPiServer installers
    /// </summary>
    public class WiXEPiExtension : WixExtension
    {
        private EPiPreprocessorExtension preprocessorExtension;

        public override PreprocessorExtension PreprocessorExtension
        {
            get
            {
                // Created lazily on first access and then reused, so every later call returns the
                // same preprocessor instance.
                if (this.preprocessorExtension == null)
                {
                    this.preprocessorExtension = new EPiPreprocessorExtension();
                }
                return this.preprocessorExtension;
            }
        }

    }
}

/*
 * MSBuild tasks that build an XML target file by applying a modification file to a template
 * through XmlModifier, unless the skip checks allow the existing target to be kept. Execute runs
 * those checks and logs the inputs. It then calls the virtual ApplyModification, and a result of
 * zero means success. ModifyInstallerXml overrides that call to use another XmlModifier.Modify
 * overload that also takes its Namespaces.
 */
namespace EPiServer.Build.Tasks
{
    using System;
    using System.IO;
    using EPiServer.Build.Tools.Xml;
    using Microsoft.Build.Utilities;
    using Microsoft.Build.Framework;
    using System.Xml;

    public class ModifyXml : Task
    {
        private string _templateFile;
        private string _modificationFile;
        private string _targetFile;
        /// <summary>
        /// Both flags default to true, so by default an existing target is kept and not
        /// regenerated.
        /// </summary>
        private bool _skipIfExist = true;
        private bool _skipIfUpToDate = true;

        [Required]
        public string TemplateFile
        {
            get { return _templateFile; }
            set { _templateFile = value; }
        }

        [Required]
        public string ModificationFile
        {
            get { return _modificationFile; }
            set { _modificationFile = value; }
        }

        [Required]
        public string TargetFile
        {
            get { return _targetFile; }
            set { _targetFile = value; }
        }

        public bool SkipIfExist
        {
            get { return _skipIfExist; }
            set { _skipIfExist = value; }
        }

        public bool SkipIfUpToDate
        {
            get { return _skipIfUpToDate; }
            set { _skipIfUpToDate = value; }
        }


        public override bool Execute()
        {
            // SkipIfExist is only consulted when SkipIfUpToDate is set; with SkipIfUpToDate false
            // the target is always regenerated.
            if (SkipIfUpToDate)
            {
                FileInfo targetFileInfo = new FileInfo(TargetFile);
                if (targetFileInfo.Exists)
                {
                    if (SkipIfExist)
                    {
                        Log.LogMessage(String.Format("Generating of '{0}' is skipped becuase the target file exist.", TargetFile));
                        return true;
                    }
                    else
                    {
                        FileInfo templateFileInfo = new FileInfo(TemplateFile);
                        FileInfo modificationFileInfo = new FileInfo(ModificationFile);

                        // The target must be strictly newer than both inputs to be skipped, so
                        // equal timestamps regenerate it. A missing input file reports the
                        // earliest file time through FileInfo, so it never forces regeneration.
                        if (targetFileInfo.LastWriteTimeUtc > templateFileInfo.LastWriteTimeUtc &&
                            targetFileInfo.LastWriteTimeUtc > modificationFileInfo.LastWriteTimeUtc)
                        {
                            Log.LogMessage(String.Format("Generating of '{0}' is skipped becuase the target file is up to date", TargetFile));
                            return true;
                        }
                    }
                }
            }

            Log.LogMessage("Generating Xml File from template");
            Log.LogMessage("TemplateFile: " + TemplateFile);
            Log.LogMessage("ModificationFile: " + ModificationFile);
            Log.LogMessage("TargetFile: " + TargetFile);
            // result stays -1 if ApplyModification throws, so the exception is logged and the task
            // returns false; any other non-zero result also fails the task.
            int result = -1;
            try
            {
                result = ApplyModification(TemplateFile, ModificationFile, TargetFile);
            }
            catch (Exception ex)
            {
                Log.LogErrorFromException(ex);
            }

            return result == 0;
        }

        /// <summary>
        /// Override to implement any custom modification logic.  Otherwise, 
        /// this function delegates the task to the default modification method in XmlModifier.
        /// </summary>
        /// <param name="templateFile"></param>
        /// <param name="modificationFile"></param>
        /// <param name="targetFile"></param>
        /// <returns></returns>
        public virtual int ApplyModification(string templateFile, string modificationFile, string targetFile)
        {
            return XmlModifier.Modify(templateFile, modificationFile, targetFile);
        }
    }

    #region Modify Installer Xml
    public class ModifyInstallerXml : ModifyXml
    {
        public string Namespaces { get; set; }

        public override int ApplyModification(string templateFile, string modificationFile, string targetFile)
        {
            // Namespaces is handed to XmlModifier.Modify as given, and is null when the project
            // does not set it.
            return XmlModifier.Modify(templateFile, modificationFile, targetFile, true, this.Namespaces);
        }
    }
    #endregion
}

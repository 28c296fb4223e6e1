/*
 * Logs each item of ItemGroup at high importance by its item spec, then every metadata name and
 * value at normal importance, then a newline message as a separator between items. It changes
 * nothing and always returns true.
 */
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;

namespace EPiServer.Build.Tasks
{
    public class DebugItem : Microsoft.Build.Utilities.Task
    {

        private ITaskItem[] _itemGroup;

        [Required]
        public ITaskItem[] ItemGroup
        {
            get
            {
                return _itemGroup;
            }
            set
            {
                _itemGroup = value;
            }
        }

        public override bool Execute()
        {
            foreach (ITaskItem item in ItemGroup)
            {
                Log.LogMessage(MessageImportance.High, item.ItemSpec);
                foreach (object key in item.MetadataNames)
                {
                    // "{0,15}" right-aligns the metadata name in a 15-character column so the
                    // values line up.
                    Log.LogMessage("{0,15}: {1}", key, item.GetMetadata((string)key));
                }
                Log.LogMessage("\n");
            }

            return true;
        }
    }
}

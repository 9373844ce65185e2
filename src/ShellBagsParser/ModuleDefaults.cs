/*
 * When the module loads, sets the shared date format to "yyyy-MM-dd HH:mm:ss", but only if no
 * format has been set yet.
 */
using System.Runtime.CompilerServices;
using ExtensionBlocks;

namespace ShellBagsParser
{
    internal static class ModuleDefaults
    {
        [ModuleInitializer]
        internal static void Initialize()
        {
            if (Utils.DateTimeFormat == null)
            {
                Utils.DateTimeFormat = "yyyy-MM-dd HH:mm:ss";
            }
        }
    }
}

/*
 * Tells at run time whether the process runs on Windows.
 */
using System.Runtime.InteropServices;

namespace CApi
{
    internal static class PlatformUtils
    {
        public static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
    }
}

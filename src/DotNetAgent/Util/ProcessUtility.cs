/*
 * Reports whether the current process runs as 64-bit, via the runtime's own flag.
 */
using System;

namespace DotNetAgent.Util
{
    static class ProcessUtility
    {
        internal static bool Is64BitProcess
        {
            get
            {
                return Environment.Is64BitProcess;
            }
        }
    }
}

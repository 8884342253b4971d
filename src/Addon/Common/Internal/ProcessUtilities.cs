/*
 * Shares one Either builder instance and a mutable int pid, both hidden from debugger displays.
 */
using System.Diagnostics;
using FSharpx;

namespace Addon.Common.Internal
{
    static class ProcessUtilities
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly Choice.EitherBuilder eBuild = new Choice.EitherBuilder();
        /// <summary>
        /// Static int field, zero until some code assigns it.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static int pid;
    }
}

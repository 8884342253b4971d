/*
 * Holds one FSharpx EitherBuilder, created once when the class is first used, for Choice-based
 * computation expressions in the download code.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;

namespace Addon.Common.Internal
{
    [CompilationMapping(SourceConstructFlags.Module)]
    internal static class DownloadUtilities
    {
        // Fields 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly static FSharpx.Choice.EitherBuilder either;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static int initState;

        /// <summary>
        /// The static constructor creates the single builder instance that every user of the either
        /// field shares.
        /// </summary>
        static DownloadUtilities()
        {
            either = new FSharpx.Choice.EitherBuilder();
        }
    }
}

/*
 * Keeps one shared FSharpx EitherBuilder for Choice computation expressions, alongside an integer
 * field, both hidden from debugger views.
 */
using System.Diagnostics;
using FSharp.Data;
using FSharpx;
using Microsoft.FSharp.Core;

namespace Addon.Common.Internal {
    internal static class ServiceTagUtilities
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly FSharpx.Choice.EitherBuilder either;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static int initialized;
        static ServiceTagUtilities() {
            // Runs once per type, so every caller shares this one builder.
            either = new FSharpx.Choice.EitherBuilder();
        }
    }
}

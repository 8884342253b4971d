/*
 * Keeps shared single instances in static fields that are built when each holder class is first
 * used: a builder for Either values, a message agent for loading parameters, and a condition
 * builder. The public condition property hands out that one internal builder, so every caller gets
 * the same object.
 */
namespace Addon.Common.Internal
{
    internal static class Utilities
    {
        internal static readonly FSharpx.Choice.EitherBuilder Either = new FSharpx.Choice.EitherBuilder();
        /// <summary>
        /// Start launches the agent right away, so ParameterStateLoop begins handling messages when
        /// this class is first used. The null option passes no cancellation token.
        /// </summary>
        internal static readonly Microsoft.FSharp.Control.FSharpMailboxProcessor<Addon.Common.Utilities.LoadParameterMsgs> ParameterLoader = Microsoft.FSharp.Control.FSharpMailboxProcessor<Addon.Common.Utilities.LoadParameterMsgs>.Start(new Addon.Common.Utilities.ParameterStateLoop(), null);
    }

    internal static class Condition
    {
        internal static readonly Addon.Common.Condition.ConditionBuilder Builder = new Addon.Common.Condition.ConditionBuilder();
    }
}

namespace Addon.Common
{
    /// <summary>
    /// conditional utilities
    /// </summary>
    [Microsoft.FSharp.Core.CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.Module)]
    public static partial class Condition
    {
        /// <summary>
        /// condition monad
        /// </summary>
        [Microsoft.FSharp.Core.CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.Value)]
        public static Condition.ConditionBuilder condition
        {
            get
            {
                // Returns the cached instance and never creates a new builder on each read.
                return Internal.Condition.Builder;
            }
        }
    }
}

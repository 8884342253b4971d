using Microsoft.FSharp.Core;

namespace Addon.Common
{
    public static partial class Condition
    {
        /// <summary>
        /// Chains boolean steps: each later step runs only while the ones before it gave true.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.ObjectType)]
        public sealed class ConditionBuilder
        {
            public bool Bind(bool value, FSharpFunc<Unit, bool> continuation)
            {
                return value && continuation.Invoke(null);
            }
        }
    }
}

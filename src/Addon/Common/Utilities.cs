using System;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Addon.Common
{
    /// <summary>
    /// Shared state and helpers for the addon utility modules.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Module)]
    public static class Utilities
    {
        /// <summary>
        /// Messages of the parameter state: Load keeps the host's parameters, GetAdapters asks for
        /// the ones kept.
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.SumType)]
        public abstract class LoadParameterMsgs
        {
            internal LoadParameterMsgs()
            {
            }

            [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
            public static LoadParameterMsgs NewLoad(LoadParametersV1 item)
            {
                return new Load(item);
            }

            [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
            public static LoadParameterMsgs NewGetAdapters(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> item)
            {
                return new GetAdapters(item);
            }

            [Serializable]
            public sealed class Load : LoadParameterMsgs
            {
                internal Load(LoadParametersV1 item)
                {
                    Item = item;
                }

                [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
                public LoadParametersV1 Item { get; }
            }

            [Serializable]
            public sealed class GetAdapters : LoadParameterMsgs
            {
                internal GetAdapters(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> item)
                {
                    Item = item;
                }

                [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
                public FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> Item { get; }
            }
        }

        /// <summary>
        /// The failure side of the utilities' choices: an action with optional details, or an
        /// exception with the name of the step that raised it.
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.SumType)]
        public abstract class ChoiceMessage
        {
            internal ChoiceMessage()
            {
            }

            [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
            public static ChoiceMessage NewAction(Tuple<string, FSharpOption<string>> item)
            {
                return new Action(item);
            }

            [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
            public static ChoiceMessage NewExcept(Tuple<Exception, string> item)
            {
                return new Except(item);
            }

            [Serializable]
            public sealed class Action : ChoiceMessage
            {
                internal Action(Tuple<string, FSharpOption<string>> item)
                {
                    Item = item;
                }

                [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
                public Tuple<string, FSharpOption<string>> Item { get; }
            }

            [Serializable]
            public sealed class Except : ChoiceMessage
            {
                internal Except(Tuple<Exception, string> item)
                {
                    Item = item;
                }

                [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
                public Tuple<Exception, string> Item { get; }
            }
        }

        /// <summary>
        /// Body of the parameter state: keeps the parameters of the latest Load, none before the
        /// first, and replies to GetAdapters with what it keeps.
        /// </summary>
        [Serializable]
        internal sealed class ParameterStateLoop : FSharpFunc<FSharpMailboxProcessor<LoadParameterMsgs>, FSharpAsync<Unit>>
        {
            internal ParameterStateLoop()
            {
            }

            public override FSharpAsync<Unit> Invoke(FSharpMailboxProcessor<LoadParameterMsgs> inbox)
            {
                return Loop(inbox, null);
            }

            static FSharpAsync<Unit> Loop(FSharpMailboxProcessor<LoadParameterMsgs> inbox, FSharpOption<LoadParametersV1> state)
            {
                FSharpAsyncBuilder async = ExtraTopLevelOperators.DefaultAsyncBuilder;
                return async.Delay(FSharpFunc<Unit, FSharpAsync<Unit>>.FromConverter((unitVar) => async.Bind(inbox.Receive(null), FSharpFunc<LoadParameterMsgs, FSharpAsync<Unit>>.FromConverter((msg) =>
                {
                    if (msg is LoadParameterMsgs.Load load)
                    {
                        return Loop(inbox, FSharpOption<LoadParametersV1>.Some(load.Item));
                    }
                    ((LoadParameterMsgs.GetAdapters)msg).Item.Reply(state);
                    return Loop(inbox, state);
                }))));
            }
        }

        /// <summary>
        /// The one parameter state of the process, started when the module is first used.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Value)]
        public static FSharpMailboxProcessor<LoadParameterMsgs> parameterStateV1
        {
            get
            {
                return Internal.Utilities.ParameterLoader;
            }
        }

        [CompilationMapping(SourceConstructFlags.Value)]
        public static FSharpx.Choice.EitherBuilder either
        {
            get
            {
                return Internal.Utilities.Either;
            }
        }

        /// <summary>
        /// Some value gives Choice1Of2 with the value; None gives Choice2Of2 with error.
        /// </summary>
        [CompilationArgumentCounts(new int[] {1, 1})]
        public static FSharpChoice<T, TErr> optionToChoice<TErr, T>(TErr error, FSharpOption<T> option)
        {
            return option == null ? FSharpChoice<T, TErr>.NewChoice2Of2(error) : FSharpChoice<T, TErr>.NewChoice1Of2(option.Value);
        }

        /// <summary>
        /// Runs body on resource inside builder and disposes resource afterwards, also when body
        /// throws.
        /// </summary>
        [CompilationArgumentCounts(new int[] {1, 1, 1})]
        public static R useResource<T, R>(FSharpx.Choice.EitherBuilder builder, T resource, FSharpFunc<T, R> body) where T : IDisposable
        {
            // The builder's own Using runs body before its finally is in place, so the resource
            // is disposed here.
            try
            {
                return builder.ReturnFrom(body.Invoke(resource));
            }
            finally
            {
                if (resource != null)
                {
                    resource.Dispose();
                }
            }
        }
    }
}

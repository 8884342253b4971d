/*
 * Runs an executable under user impersonation through the reaver adapter and turns the result into
 * an F# Choice: Choice1Of2 means success and Choice2Of2 carries a ChoiceMessage. Around the launch
 * it writes a start log, a completion log and, when asked, up to three telemetry events. Every log
 * or telemetry call first asks the shared Utilities.parameterStateV1 agent for the current load
 * parameters, so adapters are looked up fresh each time and skipped when none are loaded. Launch
 * failures, non-zero exit codes and thrown exceptions all end as Choice2Of2 values instead of
 * propagating.
 */
using System;
using System.Globalization;
using AddOn.Interfaces.V1;
using IReaverAdapter.V1;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using static FSharpx.Choice;
using Unit = Microsoft.FSharp.Core.Unit;

namespace Addon.Common
{
    public static class ProcessUtilities
    {
        /// <summary>
        /// One shared EitherBuilder, exposed through the either property, supplies the Bind and
        /// ReturnFrom used to chain Choice results.
        /// </summary>
        private static readonly EitherBuilder eitherBuilder = new EitherBuilder();

        public static EitherBuilder either => eitherBuilder;

        /// <summary>
        /// The addon is only handed to the logger and telemetry adapters as the source of each
        /// event. trackAddon decides whether the three telemetry calls happen; logging always
        /// happens.
        /// </summary>
        public static FSharpChoice<Unit, Utilities.ChoiceMessage> ExecuteProcessWithExitCode<T>(
            T addon,
            string executablePath,
            IReaverAdapterV1 reaverAdapter,
            bool trackAddon)
        {
            try
            {
                // The first telemetry event carries the executable path as its details.
                if (trackAddon) {
                    var details = FSharpOption<string>.Some(executablePath);

                    // PostAndReply blocks until the agent answers with an optional
                    // LoadParametersV1. Map pulls out the telemetry adapter and Iterate calls it
                    // only when a value came back. The null argument is the F# None for the
                    // timeout option.
                    OptionModule.Iterate(
                        FuncConvert.ToFSharpFunc<ITelemetryAdapterV1>(telemetry => telemetry.TrackAddon(addon, details)),
                        OptionModule.Map(
                            FuncConvert.ToFSharpFunc<LoadParametersV1, ITelemetryAdapterV1>(p => p.telemetryAdapter),
                            Utilities.parameterStateV1.PostAndReply(
                                FuncConvert.ToFSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, Utilities.LoadParameterMsgs>(rc => Utilities.LoadParameterMsgs.NewGetAdapters(rc)),
                                null)));
                }

                // log that executable is being launched
                var msg = ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("Starting executable: %s")).Invoke(executablePath);
                // The logger is looked up through the same agent request, so a missing parameter
                // set silently drops the log line rather than failing.
                OptionModule.Iterate(
                    FuncConvert.ToFSharpFunc<ILoggerAdapterV1>(logger => logger.Log(addon, msg)),
                    OptionModule.Map(
                        FuncConvert.ToFSharpFunc<LoadParametersV1, ILoggerAdapterV1>(p => p.loggerAdapter),
                        Utilities.parameterStateV1.PostAndReply(
                            FuncConvert.ToFSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, Utilities.LoadParameterMsgs>(rc => Utilities.LoadParameterMsgs.NewGetAdapters(rc)),
                            null)));

                // The launch result is turned into a Choice whose failure case is the
                // failure_launch_executable action tagged with the path. Bind runs the lambda
                // below only on the success case, passing it the exit code.
                return either.Bind(
                            Utilities.optionToChoice(Utilities.ChoiceMessage.NewAction(Tuple.Create("failure_launch_executable", FSharpOption<string>.Some(executablePath))),
                                reaverAdapter.RunExecutableWithUserImpersonation(executablePath)),
                                FuncConvert.ToFSharpFunc<int, FSharpChoice<Unit, Utilities.ChoiceMessage>>(exitCode =>
                                    {
                                        if (trackAddon)
                                        {
                                            // The second telemetry event carries the exit code
                                            // formatted with the invariant culture, for example -1
                                            // becomes "-1".
                                            var details = FSharpOption<string>.Some(exitCode.ToString(CultureInfo.InvariantCulture));

                                            OptionModule.Iterate(
                                                FuncConvert.ToFSharpFunc<ITelemetryAdapterV1>(telemetry => telemetry.TrackAddon(addon, details)),
                                                OptionModule.Map(
                                                    FuncConvert.ToFSharpFunc<LoadParametersV1, ITelemetryAdapterV1>(p => p.telemetryAdapter),
                                                    Utilities.parameterStateV1.PostAndReply(
                                                        FuncConvert.ToFSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, Utilities.LoadParameterMsgs>(rc => Utilities.LoadParameterMsgs.NewGetAdapters(rc)),
                                                        null)));
                                        }

                                        // log that executable has completed
                                        var completionMsg = ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<int, string>, Unit, string, string, int>("Executable has completed with exit code: %d")).Invoke(exitCode);
                                        OptionModule.Iterate(
                                            FuncConvert.ToFSharpFunc<ILoggerAdapterV1>(logger => logger.Log(addon, completionMsg)),
                                            OptionModule.Map(
                                                FuncConvert.ToFSharpFunc<LoadParametersV1, ILoggerAdapterV1>(p => p.loggerAdapter),
                                                Utilities.parameterStateV1.PostAndReply(
                                                    FuncConvert.ToFSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, Utilities.LoadParameterMsgs>(rc => Utilities.LoadParameterMsgs.NewGetAdapters(rc)),
                                                    null)));

                                        // The third telemetry event sends null details, which F#
                                        // reads as None, so it marks completion without extra
                                        // data.
                                        if (trackAddon)
                                        {
                                            FSharpOption<string> noDetails = null;

                                            OptionModule.Iterate(
                                                FuncConvert.ToFSharpFunc<ITelemetryAdapterV1>(telemetry => telemetry.TrackAddon(addon, noDetails)),
                                                OptionModule.Map(
                                                    FuncConvert.ToFSharpFunc<LoadParametersV1, ITelemetryAdapterV1>(p => p.telemetryAdapter),
                                                    Utilities.parameterStateV1.PostAndReply(
                                                        FuncConvert.ToFSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, Utilities.LoadParameterMsgs>(rc => Utilities.LoadParameterMsgs.NewGetAdapters(rc)),
                                                        null)));
                                        }

                                        // An exit code of 0 gives Choice1Of2 with null as the Unit
                                        // value. Any other code, for example 3, gives Choice2Of2
                                        // with Action("driver_install_failure", Some "Exit Code:
                                        // 3").
                                        return either.ReturnFrom(exitCode == 0
                                                                    ? FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice1Of2(null)
                                                                    : FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewAction(Tuple.Create("driver_install_failure", FSharpOption<string>.Some(ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<int, string>, Unit, string, string, int>("Exit Code: %d")).Invoke(exitCode))))));
                                    })
                                   );
            }
            catch (Exception ex)
            {
                // Any exception from the launch, the agent request or an adapter call ends up
                // here. A logging or telemetry failure after a zero exit code therefore still
                // reports the whole run as an Except tagged driver_install_failure.
                return FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewExcept(Tuple.Create(ex, "driver_install_failure")));
            }
        }
    }
}

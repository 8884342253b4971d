/*
 * Builds a per-build folder path for an add-on under the machine-wide program data folder, and
 * reports failures to the logger and optionally to telemetry. BuildLocalDestinationPath runs an
 * FSharpx maybe (option) chain. BuildPathBody asks Utilities.parameterStateV1 for the current load
 * parameters, BindReaverVersion reads the version from their reaver adapter, and
 * BuildPathFromVersion combines the path. A None at any step ends the chain with None and logs
 * nothing; only an exception while building the path is logged. The nested FSharpFunc classes are
 * the functions passed along this chain, and each one captures the addon, suffix and trackActions
 * it needs.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using AddOn.Interfaces.V1;
using IReaverAdapter.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using FSharp.Data;
using FSharpx;
using FSharpx.Collections;

namespace Addon.Common
{
    [CompilationMapping(SourceConstructFlags.Module)]
    public static class DirectoryUtilities
    {
        /// <summary>
        /// Builds the GetAdapters request for the path lookup; PostAndReply supplies the reply
        /// channel on which the current LoadParametersV1, or None, comes back.
        /// </summary>
        [Serializable]
        internal sealed class GetParametersForPath : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, Utilities.LoadParameterMsgs>
        {
            internal GetParametersForPath()
            {
            }
            
            public override Utilities.LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
            {
                return Utilities.LoadParameterMsgs.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// Sends the captured failure text to a logger on behalf of the captured addon; returning
        /// null is how a Unit result is represented.
        /// </summary>
        [Serializable]
        internal sealed class RecordLog<T> : FSharpFunc<ILoggerAdapterV1, Unit>
        {
            public T addon;
            public string details;
            
            internal RecordLog(T addon, string details)
            {
                this.addon = addon;
                this.details = details;
            }
            
            public override Unit Invoke(ILoggerAdapterV1 logger)
            {
                logger.Log(addon, details);
                return null;
            }
        }

        /// <summary>
        /// Picks the logger out of the load parameters, so Option.Map turns Some parameters into
        /// Some logger.
        /// </summary>
        [Serializable]
        internal sealed class SelectLogger : FSharpFunc<LoadParametersV1, ILoggerAdapterV1>
        {
            internal SelectLogger()
            {
            }
            
            public override ILoggerAdapterV1 Invoke(LoadParametersV1 p)
            {
                return p.loggerAdapter;
            }
        }

        /// <summary>
        /// Same GetAdapters request as GetParametersForPath, used for a separate parameters lookup
        /// when a failure has to be logged.
        /// </summary>
        [Serializable]
        internal sealed class GetParametersForLog : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, Utilities.LoadParameterMsgs>
        {
            internal GetParametersForLog()
            {
            }
            
            public override Utilities.LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
            {
                return Utilities.LoadParameterMsgs.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// Reports failure text for the addon to telemetry; BuildPathFromVersion creates it with
        /// details set to Some of the failure message.
        /// </summary>
        [Serializable]
        internal sealed class RecordTelemetry<T> : FSharpFunc<ITelemetryAdapterV1, Unit>
        {
            public T addon;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<string> details;
            
            internal RecordTelemetry(T addon, FSharpOption<string> details)
            {
                this.addon = addon;
                this.details = details;
            }
            
            public override Unit Invoke(ITelemetryAdapterV1 telemetry)
            {
                telemetry.TrackAddon(addon, details);
                return null;
            }
        }

        /// <summary>
        /// Picks the telemetry adapter out of the load parameters, so Option.Map can turn Some
        /// parameters into Some adapter.
        /// </summary>
        [Serializable]
        internal sealed class SelectTelemetry : FSharpFunc<LoadParametersV1, ITelemetryAdapterV1>
        {
            internal SelectTelemetry()
            {
            }
            
            public override ITelemetryAdapterV1 Invoke(LoadParametersV1 p)
            {
                return p.telemetryAdapter;
            }
        }

        /// <summary>
        /// GetAdapters request for the extra parameters lookup, which is made only when
        /// trackActions is true.
        /// </summary>
        [Serializable]
        internal sealed class GetParametersForTelemetry : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, Utilities.LoadParameterMsgs>
        {
            internal GetParametersForTelemetry()
            {
            }
            
            public override Utilities.LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
            {
                return Utilities.LoadParameterMsgs.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// Last step of the chain: turns a version into the path, using the addon, suffix and
        /// trackActions captured from BuildLocalDestinationPath.
        /// </summary>
        [Serializable]
        internal sealed class BuildPathFromVersion<T> : FSharpFunc<Version, FSharpOption<string>>
        {
            public T addon;
            public string suffix;
            public bool trackActions;
            
            internal BuildPathFromVersion(T addon, string suffix, bool trackActions)
            {
                this.addon = addon;
                this.suffix = suffix;
                this.trackActions = trackActions;
            }
            
            public override FSharpOption<string> Invoke(Version version)
            {
                FSharpOption<string> path;
                string str;
                try
                {
                    // If ProgramData is not set, ExpandEnvironmentVariables leaves the text
                    // "%ProgramData%" unchanged, so the result would be a relative path that
                    // starts with that text.
                    str = System.Environment.ExpandEnvironmentVariables("%ProgramData%");
                    string companyFolder = "MelvaTo";
                    string build = version.Build.ToString(CultureInfo.InvariantCulture);
                    // For example, Build 1234 with suffix "logs" gives MelvaTo\1234\logs.
                    // Path.Combine throws if suffix is null or has invalid path characters, which
                    // sends control to the catch block.
                    string relativePath = Path.Combine(companyFolder, build, suffix);
                    // Path.Combine discards the earlier parts when a later part is rooted, so a
                    // rooted suffix ends up as the whole result.
                    path = Microsoft.FSharp.Core.FSharpOption<string>.Some(Path.Combine(str, relativePath));
                }
                catch (Exception exception)
                {
                    // An object that is not an Exception arrives wrapped in
                    // RuntimeWrappedException; unwrapping it lets the message describe what was
                    // actually thrown.
                    Exception ex = (Exception)(exception is RuntimeWrappedException ? ((RuntimeWrappedException)exception).WrappedException : exception);
                    // %A prints the exception with F# structured formatting, and str is reused to
                    // hold the message.
                    str = Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatToString<Microsoft.FSharp.Core.FSharpFunc<System.Exception, string>>(new Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.FSharpFunc<System.Exception, string>, Microsoft.FSharp.Core.Unit, string, string, System.Exception>("Failed to create destination path: %A")).Invoke(ex);
                    // Queries the parameter state again and logs only if it replies Some; a None
                    // reply drops the message without any output.
                    Microsoft.FSharp.Core.OptionModule.Iterate<ILoggerAdapterV1>(new RecordLog<T>(addon, str), Microsoft.FSharp.Core.OptionModule.Map<LoadParametersV1, ILoggerAdapterV1>(new SelectLogger(), Utilities.parameterStateV1.PostAndReply<FSharpOption<LoadParametersV1>>(new GetParametersForLog(), null)));
                    // Telemetry gets the same message, but only when the caller asked for actions
                    // to be tracked.
                    if (trackActions)
                    {
                        FSharpOption<string> details = Microsoft.FSharp.Core.FSharpOption<string>.Some(str);
                        Microsoft.FSharp.Core.OptionModule.Iterate<ITelemetryAdapterV1>(new RecordTelemetry<T>(addon, details), Microsoft.FSharp.Core.OptionModule.Map<LoadParametersV1, ITelemetryAdapterV1>(new SelectTelemetry(), Utilities.parameterStateV1.PostAndReply<FSharpOption<LoadParametersV1>>(new GetParametersForTelemetry(), null)));
                    }
                    // null is the runtime form of None, so a failed build returns no path.
                    path = null;
                }
                // A failed path comes back as None rather than as an exception.
                return FSharpx.Option.maybe.ReturnFrom<string>(path);
            }
        }

        /// <summary>
        /// Middle step: the option returned by GetVersion decides whether a path is built; None
        /// skips BuildPathFromVersion and yields None without logging.
        /// </summary>
        [Serializable]
        internal sealed class BindReaverVersion<T> : FSharpFunc<LoadParametersV1, FSharpOption<string>>
        {
            public T addon;
            public string suffix;
            public bool trackActions;
            
            internal BindReaverVersion(T addon, string suffix, bool trackActions)
            {
                this.addon = addon;
                this.suffix = suffix;
                this.trackActions = trackActions;
            }
            
            public override FSharpOption<string> Invoke(LoadParametersV1 loadParameters)
            {
                return FSharpx.Option.maybe.Bind<Version, string>(loadParameters.reaverAdapter.GetVersion(), new BuildPathFromVersion<T>(addon, suffix, trackActions));
            }
        }
        
        /// <summary>
        /// First step, deferred by maybe.Delay: it looks up the load parameters and passes them to
        /// BindReaverVersion only when the reply is Some.
        /// </summary>
        [Serializable]
        internal sealed class BuildPathBody<T> : FSharpFunc<Unit, FSharpOption<string>>
        {
            public T addon;
            public string suffix;
            public bool trackActions;
            
            internal BuildPathBody(T addon, string suffix, bool trackActions)
            {
                this.addon = addon;
                this.suffix = suffix;
                this.trackActions = trackActions;
            }
            
            public override FSharpOption<string> Invoke(Unit unitVar)
            {
                // PostAndReply waits for the parameter state's reply before the bind runs.
                return FSharpx.Option.maybe.Bind<LoadParametersV1, string>(Utilities.parameterStateV1.PostAndReply<FSharpOption<LoadParametersV1>>(new GetParametersForPath(), null), new BindReaverVersion<T>(addon, suffix, trackActions));
            }
        }

        /// <summary>
        /// Returns Some(%ProgramData%\MelvaTo\&lt;build&gt;\&lt;suffix&gt;), or None when no
        /// parameters or version are available, or when building the path throws. trackActions only
        /// controls whether a failure is also sent to telemetry.
        /// </summary>
        public static FSharpOption<string> BuildLocalDestinationPath<T>(T addon, string suffix, bool trackActions)
        {
            // Delay wraps the body so that it runs only when Run invokes it, which here is
            // immediately, so each call makes a new parameters query.
            return FSharpx.Option.maybe.Run<FSharpOption<string>>(FSharpx.Option.maybe.Delay<FSharpOption<string>>(new BuildPathBody<T>(addon, suffix, trackActions)));
        }
    }
}

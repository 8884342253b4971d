using System;
using System.Collections.Generic;
using AddOn.Interfaces.V1;
using Addon.Common;
using IReaverAdapter.V1;
using Microsoft.FSharp.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The host's adapters as a test sees them: each logger and telemetry call is recorded, the
/// version is 1.2.1234 and the language "de".
/// </summary>
sealed class Recorder : ILoggerAdapterV1, ITelemetryAdapterV1, IReaverAdapterV1
{
    public readonly List<string> Calls = new List<string>();

    public void Info(string id, int version, string message) => Calls.Add("info " + message);
    public void Error(string id, int version, string message) => Calls.Add("error " + message);
    public void Log<T>(T addon, string message) => Calls.Add("log " + message);
    public void TrackAddonAction(string id, int version, string action, FSharpOption<string> details, FSharpOption<string> data) => Calls.Add("action " + action);
    public void TrackException(Exception exception, string details) => Calls.Add("exception " + details);
    public void TrackAddon<T>(T addon, FSharpOption<string> details) => Calls.Add("track " + details?.Value);
    public FSharpOption<Version> GetVersion() => FSharpOption<Version>.Some(new Version(1, 2, 1234, 0));
    public LocaleV1 GetLocale() => new LocaleV1("de");
    public FSharpOption<int> RunExecutableWithUserImpersonation(string executablePath) => throw new NotSupportedException();

    /// <summary>
    /// Posts these adapters to the shared parameter state, as the addon's Load does.
    /// </summary>
    public LoadParametersV1 Load()
    {
        LoadParametersV1 parameters = new LoadParametersV1(this, this, this);
        Utilities.parameterStateV1.Post(Utilities.LoadParameterMsgs.NewLoad(parameters));
        return parameters;
    }

    public static Tuple<string, FSharpOption<string>> Action<T>(FSharpChoice<T, Utilities.ChoiceMessage> choice)
    {
        return ((Utilities.ChoiceMessage.Action)((FSharpChoice<T, Utilities.ChoiceMessage>.Choice2Of2)choice).Item).Item;
    }
}

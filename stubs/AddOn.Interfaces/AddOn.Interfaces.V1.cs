// Stand-in for the Reaver host's contract assembly (namespace AddOn.Interfaces.V1): only the members that src calls.
using System;
using IReaverAdapter.V1;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace AddOn.Interfaces.V1
{
    public interface IAddonV1 : IDisposable
    {
        string Id { get; }
        int Version { get; }
        Tuple<bool, string> Load(LoadParametersV1 loadParameters);
        FSharpAsync<Unit> RunAsync();
    }

    public interface ILoggerAdapterV1
    {
        void Info(string id, int version, string message);
        void Error(string id, int version, string message);
        void Log<T>(T addon, string message);
    }

    public interface ITelemetryAdapterV1
    {
        void TrackAddonAction(string id, int version, string action, FSharpOption<string> details, FSharpOption<string> data);
        void TrackException(Exception exception, string details);
        void TrackAddon<T>(T addon, FSharpOption<string> details);
    }

    public interface IAppStateDataStoreAdapterV1
    {
        FSharpOption<string> RequestEntry(string key);
    }

    /// <summary>
    /// The adapters that the host hands to an addon's Load.
    /// </summary>
    [Serializable]
    public sealed class LoadParametersV1
    {
        public LoadParametersV1(ILoggerAdapterV1 loggerAdapter, ITelemetryAdapterV1 telemetryAdapter, IReaverAdapterV1 reaverAdapter)
        {
            this.loggerAdapter = loggerAdapter;
            this.telemetryAdapter = telemetryAdapter;
            this.reaverAdapter = reaverAdapter;
        }

        public ILoggerAdapterV1 loggerAdapter { get; }
        public ITelemetryAdapterV1 telemetryAdapter { get; }
        public IReaverAdapterV1 reaverAdapter { get; }
    }
}

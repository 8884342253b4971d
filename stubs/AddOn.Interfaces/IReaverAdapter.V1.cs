// Stand-in for the Reaver host's contract assembly (namespace IReaverAdapter.V1): only the members that src calls.
using System;
using System.Collections.Generic;
using Microsoft.FSharp.Core;

namespace IReaverAdapter.V1
{
    public interface IReaverAdapterV1
    {
        FSharpOption<Version> GetVersion();
        LocaleV1 GetLocale();
        FSharpOption<int> RunExecutableWithUserImpersonation(string executablePath);
    }

    [Serializable]
    public sealed class LocaleV1
    {
        public LocaleV1(string language)
        {
            this.language = language;
        }

        public string language { get; }
    }

    [Serializable]
    public sealed class DeviceV1
    {
        public DeviceV1(IEnumerable<DeviceV1> children)
        {
            this.children = children;
        }

        public IEnumerable<DeviceV1> children { get; }
    }

    [Serializable]
    public sealed class DevicePropertyV1
    {
        public DevicePropertyV1(IEnumerable<DevicePropertyV1> properties)
        {
            this.properties = properties;
        }

        public IEnumerable<DevicePropertyV1> properties { get; }
    }
}

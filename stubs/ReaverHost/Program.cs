// Stand-in for the Reaver host program: does the host's part in loading and running BatteryDrainEvmera, and no more.
using System;
using System.Diagnostics;
using System.Globalization;
using AddOn.Interfaces.V1;
using IReaverAdapter.V1;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Microsoft.Win32;

namespace ReaverHost
{
    /// <summary>
    /// Prints each logger and telemetry call on standard output.
    /// </summary>
    public sealed class ConsoleAdapters : ILoggerAdapterV1, ITelemetryAdapterV1
    {
        public void Info(string id, int version, string message)
        {
            Console.WriteLine("info {0} {1}: {2}", id, version, message);
        }

        public void Error(string id, int version, string message)
        {
            Console.WriteLine("error {0} {1}: {2}", id, version, message);
        }

        public void Log<T>(T addon, string message)
        {
            Console.WriteLine("log {0}: {1}", addon, message);
        }

        public void TrackAddonAction(string id, int version, string action, FSharpOption<string> details, FSharpOption<string> data)
        {
            Console.WriteLine("telemetry {0} {1}: {2} {3} {4}", id, version, action, details?.Value, data?.Value);
        }

        public void TrackException(Exception exception, string details)
        {
            Console.WriteLine("telemetry exception {0}: {1}", details, exception.Message);
        }

        public void TrackAddon<T>(T addon, FSharpOption<string> details)
        {
            Console.WriteLine("telemetry {0}: {1}", addon, details?.Value);
        }
    }

    public sealed class ReaverAdapter : IReaverAdapterV1
    {
        public FSharpOption<Version> GetVersion()
        {
            return FSharpOption<Version>.Some(typeof(ReaverAdapter).Assembly.GetName().Version);
        }

        public LocaleV1 GetLocale()
        {
            return new LocaleV1(CultureInfo.CurrentCulture.TwoLetterISOLanguageName);
        }

        /// <summary>
        /// Runs the program as the current user: Some exit code, or None when it can't start.
        /// </summary>
        public FSharpOption<int> RunExecutableWithUserImpersonation(string executablePath)
        {
            try
            {
                using (Process process = Process.Start(new ProcessStartInfo(executablePath) { UseShellExecute = false }))
                {
                    process.WaitForExit();
                    return FSharpOption<int>.Some(process.ExitCode);
                }
            }
            catch (Exception)
            {
                return FSharpOption<int>.None;
            }
        }
    }

    public sealed class HostRegistry : BatteryDrainEvmera.IRegistry
    {
        /// <summary>
        /// True when the key exists under HKLM and holds a value of that name.
        /// </summary>
        public bool RegistryKeyExistsLocalMachine(string regPath, string regKeyName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath))
            {
                return key != null && key.GetValue(regKeyName) != null;
            }
        }
    }

    public static class Program
    {
        /// <summary>
        /// Every Windows machine has this key; the Mono registry starts empty.
        /// </summary>
        public const string PowerKey = "SYSTEM\\ControlSet001\\Control\\Power";

        public static int Main()
        {
            Registry.LocalMachine.CreateSubKey(PowerKey).Close();
            IAddonV1 addon = new BatteryDrainEvmera.BatteryDrainAddon(new HostRegistry());
            ConsoleAdapters adapters = new ConsoleAdapters();
            Tuple<bool, string> loaded = addon.Load(new LoadParametersV1(adapters, adapters, new ReaverAdapter()));
            Console.WriteLine("load {0} {1}: {2} {3}", addon.Id, addon.Version, loaded.Item1, loaded.Item2);
            if (loaded.Item1)
            {
                FSharpAsync.RunSynchronously(addon.RunAsync(), null, null);
            }
            addon.Dispose();
            return 0;
        }
    }
}

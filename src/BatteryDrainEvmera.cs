using System;
using AddOn.Interfaces.V1;
using Addon.Common;
using Microsoft.FSharp.Core;

public static partial class BatteryDrainEvmera
{
        /// <summary>
        /// BatteryDrainEvmera is an addon that sets a registry value and runs powercfg commands to limit unnecesary device wakeups
        /// that drain the battery.
        /// </summary>
    [Serializable]
    public partial class BatteryDrainAddon : AddOn.Interfaces.V1.IAddonV1
    {
        IRegistry mRegistry;
        internal string mId;
        internal int mVersion;

        /// <summary>
        /// Created by the host, which hands in its access to the registry.
        /// </summary>
        public BatteryDrainAddon(IRegistry registry)
        {
            mRegistry = registry;
            mId = "BatteryDrainEvmera";
            mVersion = 1;
        }

        string IAddonV1.Id
        {
            get { return mId; }
        }

        int IAddonV1.Version
        {
            get { return mVersion; }
        }

        /// <summary>
        /// The load method is called by Reaver directly after construction.Perform tasks you need to prepare for the Run method to be called, check if
        /// your target system has changed and no longer contains the targeted entities or is out of service or cannot be enabled.
        /// As mentioned addons should be stateless with a potentialy long runtime return the LoadState enum immediately (no async).
        /// In this method log messages should be posted with "self-reaver-&lt;name_of_addon_channelized>. Log levels in order of decresing level of impact and import:
        /// "error","warning","info","trace".
        /// Note: errors are only logged if they are serious threats and may cause malfunctioning of the addon, crashes or issues that should be reported back to Reaver
        /// Load should be fast, rely on an the asynchronous messaging state and cannot send telemetry, debugging can only be done via message boxes
        /// The addon will not be loaded in case Load returned false.
        /// </summary>
        /// <returns><c>true</c> in case loading was successfull, <c>false</c> otherwise.</returns>
        Tuple<bool, string> IAddonV1.Load(LoadParametersV1 loadParameters)
        {
            // RunAsync reads the logger and telemetry adapters back from this state. Without this
            // post it finds none and does nothing.
            Utilities.parameterStateV1.Post(Utilities.LoadParameterMsgs.NewLoad(loadParameters));
            string powerKeyPath = "SYSTEM\\ControlSet001\\Control\\Power";
            string valueName = "EnforceDisconnectedStandby";
            
            // Load succeeds only when EnforceDisconnectedStandby is absent. A machine that already
            // has the value, whatever its data, is reported as not targeted.
            bool valueExists = mRegistry.RegistryKeyExistsLocalMachine(powerKeyPath, valueName);
            
            if (!valueExists)
            {
                // Success carries an empty message. Only the declining case explains itself.
                return new Tuple<bool, string>(true, "");
            }
            else
            {
                return new Tuple<bool, string>(false, "system_not_targeted: registry_key_exists");
            }
        }

        /// <summary>
        /// Call the actual logic of the addon and fix, adapt or block what is found.
        /// Is usally called by the framework after the load method was successfull.
        /// Note: if Load returns false an addon is not called by the framework.
        /// Only post parameters to the asynchronous messagebox state which are needed to call the actual logic directly in the Run method.
        /// Do not re-use messages during the runtime of an addon. If Message<typeparamref name="T"/>.MessageID (including its content!) was posted before return the same result as before.
        /// Beware of race conditions! Beware of wrong message orders! Ensure consistency! Send telemetry right after <see cref="Run"/> was called and before it finishes.
        /// Log messages then use standards from mjolnir_enums (not from Reaver 1.0!). Use asynchronous communication through a message box to worker agent(s) in case of longer running tasks.
        /// </summary>
        /// <returns>True in case the task is complete or cannot be completed at all though an issue should be fixed, False otherwise.</returns>
        Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit> IAddonV1.RunAsync()
        {
            // Id and Version are explicit interface members, so the lambdas below reach them
            // through this interface-typed reference.
            IAddonV1 addon = this;
            // Delay defers the body until the async is started, so nothing is read or written when
            // RunAsync merely returns.
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FSharpFunc<Unit, Microsoft.FSharp.Control.FSharpAsync<Unit>>.FromConverter((unitVar) =>
            {
                // Asks the parameter state for what Load posted and waits for the reply. The null
                // argument passes no timeout.
                FSharpOption<LoadParametersV1> adapters = Utilities.parameterStateV1.PostAndReply<FSharpOption<LoadParametersV1>>(FSharpFunc<Microsoft.FSharp.Control.FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, Utilities.LoadParameterMsgs>.FromConverter((rc) => Utilities.LoadParameterMsgs.NewGetAdapters(rc)), null);
                // An F# None arrives as null, meaning no load parameters are stored. The run then
                // ends with no action and no telemetry.
                if (adapters == null)
                {
                    return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
                }
                LoadParametersV1 loadParams = adapters.Value;
                
                // RunPowerCfg is wrapped in a function, so the Bind decides whether it runs.
                // task_complete is tracked only when the combined result is true.
                if (Condition.condition.Bind(SetRegistryValue(loadParams.loggerAdapter, loadParams.telemetryAdapter, addon), FSharpFunc<Unit, bool>.FromConverter((_arg3) => RunPowerCfg(loadParams.loggerAdapter, loadParams.telemetryAdapter, addon))))
                {
                    loadParams.telemetryAdapter.TrackAddonAction(addon.Id, addon.Version, "task_complete", null, null);
                }
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
            }));
        }

            /// <summary>
            /// Disposes the parameter state that Load posts into and RunAsync reads from.
            /// </summary>
            void IDisposable.Dispose()
            {
                ((IDisposable)Utilities.parameterStateV1).Dispose();
            }
            
            /// <summary>
            /// Sends the full exception text to the log, and the exception itself with the caller's
            /// details to telemetry.
            /// </summary>
            void LogAndTrackException(Exception e, string details, ILoggerAdapterV1 log, ITelemetryAdapterV1 telemetry, IAddonV1 addon)
            {
                log.Error(addon.Id, addon.Version, e.ToString());
                telemetry.TrackException(e, details);
            }

            bool SetRegistryValue(ILoggerAdapterV1 log, ITelemetryAdapterV1 telemetry, IAddonV1 addon)
            {
                try
                {
                    log.Info(addon.Id, addon.Version, "Setting the EnforceDisconnectedStandby key to 1");
                    // The action is tracked before the write, so telemetry records the attempt
                    // even when the write then fails.
                    telemetry.TrackAddonAction(addon.Id, addon.Version, "set_registry_value", FSharpOption<string>.Some("SYSTEM\\ControlSet001\\Control\\Power\\EnforceDisconnectedStandby: 1"), null);
                    // Opened writable, which needs write access to HKLM. A missing key gives null.
                    // The resulting exception is caught below and the method returns false.
                    Microsoft.Win32.RegistryKey powerKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\ControlSet001\\Control\\Power", true);
                    // Stored as a DWORD of 1. This is the same value whose presence makes Load
                    // decline.
                    powerKey.SetValue("EnforceDisconnectedStandby", 1, Microsoft.Win32.RegistryValueKind.DWord);
                    powerKey.Close();
                    return true;
                }
                catch (Exception exception)
                {
                    LogAndTrackException(exception, "Exception in BatteryDrainEvmera", log, telemetry, addon);
                    return false;
                }
            }

            bool RunCommandSilently(string command, string arguments, ILoggerAdapterV1 log, ITelemetryAdapterV1 telemetry, IAddonV1 addon)
            {
                try
                {
                    log.Info(addon.Id, addon.Version, command + " " + arguments);
                    // No shell and no window. Only exit code 0 counts as success.
                    System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo(command, arguments);
                    startInfo.UseShellExecute = false;
                    startInfo.CreateNoWindow = true;
                    using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(startInfo))
                    {
                        process.WaitForExit();
                        if (process.ExitCode != 0)
                        {
                            log.Error(addon.Id, addon.Version, command + " " + arguments + " exited with code " + process.ExitCode);
                            return false;
                        }
                        return true;
                    }
                }
                catch (Exception exception)
                {
                    LogAndTrackException(exception, "Exception in BatteryDrainEvmera", log, telemetry, addon);
                    return false;
                }
            }

            bool RunPowerCfg(ILoggerAdapterV1 log, ITelemetryAdapterV1 telemetry, IAddonV1 addon)
            {
                try
                {
                    // Sets the same power setting to 0 for battery (DC), then for mains (AC). It
                    // then reactivates the current scheme so the new indexes take effect. Each
                    // later command sits in a deferred function, leaving the Bind to decide
                    // whether it runs.
                    return Condition.condition.Bind(RunCommandSilently("powercfg", "/setdcvalueindex scheme_current sub_none F15576E8-98B7-4186-B944-EAFA664402D9 0", log,telemetry,addon), FSharpFunc<Unit, bool>.FromConverter((_arg1) => Condition.condition.Bind(RunCommandSilently("powercfg", "/setacvalueindex scheme_current sub_none F15576E8-98B7-4186-B944-EAFA664402D9 0", log,telemetry,addon), FSharpFunc<Unit, bool>.FromConverter((_arg2) => RunCommandSilently("powercfg", "/s scheme_current", log,telemetry,addon)))));
                }
                catch (Exception exception)
                {
                    LogAndTrackException(exception, "Exception in BatteryDrainEvmera", log, telemetry, addon);
                    return false;
                }
            }
            
    }

    /// <summary>
    /// Interface to the addon host (main Reaver deployment).
    /// </summary>
    public interface IRegistry
    {
        bool RegistryKeyExistsLocalMachine(string regPath, string regKeyName);
    
    }
    
}

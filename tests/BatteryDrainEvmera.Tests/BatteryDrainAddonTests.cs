using System;
using System.IO;
using System.Linq;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Control;
using Microsoft.Win32;
using ReaverHost;
using Xunit;

public class BatteryDrainAddonTests
{
    /// <summary>
    /// Setting identifier that RunAsync passes to both value-index commands; the expected command
    /// lines are built from it.
    /// </summary>
    const string Setting = "F15576E8-98B7-4186-B944-EAFA664402D9";

    static BatteryDrainAddonTests()
    {
        // Mono's registry keeps HKLM in this folder; the stand-in powercfg is copied beside the tests.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "registry"));
        // Prepending puts the test folder ahead of every other PATH entry, so the powercfg there
        // is the one that starts.
        Environment.SetEnvironmentVariable("PATH", AppDomain.CurrentDomain.BaseDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    readonly string state = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "powercfg-state");
    readonly Recorder recorder = new Recorder();
    readonly IAddonV1 addon = new BatteryDrainEvmera.BatteryDrainAddon(new HostRegistry());

    /// <summary>
    /// Deleting with false does not throw when the value is absent. Setting POWERCFG_STATE each
    /// time undoes the override made by the failing-command test.
    /// </summary>
    public BatteryDrainAddonTests()
    {
        using (RegistryKey power = Registry.LocalMachine.CreateSubKey(Program.PowerKey))
        {
            power.DeleteValue("EnforceDisconnectedStandby", false);
        }
        File.Delete(state);
        Environment.SetEnvironmentVariable("POWERCFG_STATE", state);
    }

    Tuple<bool, string> Load() => addon.Load(new LoadParametersV1(recorder, recorder, recorder));

    [Fact]
    public void Load_accepts_only_a_machine_without_the_value()
    {
        // The value's existence alone decides targeting: the first Load passes with an empty
        // message, and once the value is set, even to 0, Load refuses with the reason text.
        Assert.Equal(Tuple.Create(true, ""), Load());
        using (RegistryKey power = Registry.LocalMachine.CreateSubKey(Program.PowerKey))
        {
            power.SetValue("EnforceDisconnectedStandby", 0);
        }
        Assert.Equal(Tuple.Create(false, "system_not_targeted: registry_key_exists"), Load());
    }

    [Fact]
    public void RunAsync_sets_the_value_and_runs_the_three_commands_in_order()
    {
        // Load comes before RunAsync, the same order that the host's Main uses.
        Load();
        FSharpAsync.RunSynchronously(addon.RunAsync(), null, null);
        using (RegistryKey power = Registry.LocalMachine.OpenSubKey(Program.PowerKey))
        {
            Assert.Equal(1, power.GetValue("EnforceDisconnectedStandby"));
            // RunAsync stores 1 as a DWORD.
            Assert.Equal(RegistryValueKind.DWord, power.GetValueKind("EnforceDisconnectedStandby"));
        }
        // The order is the DC index, then the AC index, then reapplying the current scheme.
        Assert.Equal(new[] { "/setdcvalueindex scheme_current sub_none " + Setting + "=0", "/setacvalueindex scheme_current sub_none " + Setting + "=0", "/s=scheme_current" }, File.ReadAllLines(state));
        Assert.Equal("action task_complete", recorder.Calls.Last());
    }

    [Fact]
    public void A_failing_command_stops_the_chain_without_task_complete()
    {
        // With a state file in a folder that does not exist, the first command fails. Exactly one
        // "info powercfg" line and the /setdcvalueindex error show that the later commands never
        // ran.
        Environment.SetEnvironmentVariable("POWERCFG_STATE", "/no/such/folder/state");
        Load();
        FSharpAsync.RunSynchronously(addon.RunAsync(), null, null);
        Assert.Equal(1, recorder.Calls.Count(call => call.StartsWith("info powercfg")));
        Assert.Contains(recorder.Calls, call => call.StartsWith("error powercfg /setdcvalueindex"));
        Assert.DoesNotContain("action task_complete", recorder.Calls);
    }
}

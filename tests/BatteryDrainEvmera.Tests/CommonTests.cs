/*
 * Tests the shared addon helpers: flattening of device and property trees, reading a boolean from
 * app state, translation lookup, building of destination paths, and running a program that is
 * judged by its exit code. The helpers that need adapters read them from the process-wide
 * parameter state, so those tests first post a Recorder through Recorder.Load. Its version
 * 1.2.1234 and language "de" produce the expected path and text. Failures come back as Choice2Of2
 * with a ChoiceMessage, and Recorder.Action unpacks the Action case. Parallel runs are turned off
 * for the assembly, so another test's Load cannot replace the parameters in the middle of a test.
 */
using System;
using System.Linq;
using AddOn.Interfaces.V1;
using Addon.Common;
using IReaverAdapter.V1;
using Microsoft.FSharp.Core;
using ReaverHost;
using Xunit;

public class CommonTests
{
    /// <summary>
    /// "throws" throws, "missing" gives None, and any other key comes back as its own entry, so the
    /// key is the text that gets parsed.
    /// </summary>
    sealed class AppState : IAppStateDataStoreAdapterV1
    {
        public FSharpOption<string> RequestEntry(string key)
        {
            if (key == "throws") throw new InvalidOperationException("store down");
            return key == "missing" ? null : FSharpOption<string>.Some(key);
        }
    }

    [Fact]
    public void Flattening_gives_parent_first_depth_first_in_child_order()
    {
        DeviceV1 a1 = new DeviceV1(new DeviceV1[0]), a2 = new DeviceV1(new DeviceV1[0]), b = new DeviceV1(new DeviceV1[0]);
        DeviceV1 a = new DeviceV1(new[] { a1, a2 }), root = new DeviceV1(new[] { a, b });
        // Pre-order: root, then all of a's subtree (a, a1, a2) before its sibling b.
        Assert.Equal(new[] { root, a, a1, a2, b }, ReaverUtilities.flattenDeviceTree(root));

        DevicePropertyV1 p1 = new DevicePropertyV1(new DevicePropertyV1[0]), p2 = new DevicePropertyV1(new DevicePropertyV1[0]);
        DevicePropertyV1 p = new DevicePropertyV1(new[] { p1 }), top = new DevicePropertyV1(new[] { p, p2 });
        Assert.Equal(new[] { top, p, p1, p2 }, ReaverUtilities.flattenPropertyTree(top));
    }

    [Fact]
    public void GetBooleanValueFromAppstate_parses_the_entry()
    {
        // The entry " true " keeps its surrounding spaces and still parses as true.
        FSharpChoice<bool, Utilities.ChoiceMessage> value = ServiceTagUtilities.GetBooleanValueFromAppstate(" true ", new AppState());
        Assert.True(((FSharpChoice<bool, Utilities.ChoiceMessage>.Choice1Of2)value).Item);
    }

    [Fact]
    public void GetBooleanValueFromAppstate_fails_on_missing_key_unparsable_value_and_throwing_store()
    {
        Tuple<string, FSharpOption<string>> missing = Recorder.Action(ServiceTagUtilities.GetBooleanValueFromAppstate("missing", new AppState()));
        Assert.Equal("missing_appstate_key", missing.Item1);
        Assert.Equal("Failed to get value for appstate key missing", missing.Item2.Value);

        // "yes" is returned as the entry but is not accepted as a boolean.
        Tuple<string, FSharpOption<string>> unparsable = Recorder.Action(ServiceTagUtilities.GetBooleanValueFromAppstate("yes", new AppState()));
        Assert.Equal("failure_parse", unparsable.Item1);

        // The store's exception comes back as an Except holding the exception and the step name;
        // it does not propagate.
        FSharpChoice<bool, Utilities.ChoiceMessage> thrown = ServiceTagUtilities.GetBooleanValueFromAppstate("throws", new AppState());
        Tuple<Exception, string> except = ((Utilities.ChoiceMessage.Except)((FSharpChoice<bool, Utilities.ChoiceMessage>.Choice2Of2)thrown).Item).Item;
        Assert.Equal("store down", except.Item1.Message);
        Assert.Equal("GetBooleanValueFromAppstate", except.Item2);
    }

    [Fact]
    public void getTranslation_finds_the_entry_for_the_host_language()
    {
        LoadParametersV1 parameters = new Recorder().Load();
        FSharpChoice<string, Utilities.ChoiceMessage> text = StringTranslation.getTranslation("greeting", parameters, typeof(CommonTests).Assembly);
        // The Recorder's language "de" selects "Hallo" from the greeting entry of the
        // Translation.json in the assembly passed.
        Assert.Equal("Hallo", ((FSharpChoice<string, Utilities.ChoiceMessage>.Choice1Of2)text).Item);
    }

    [Fact]
    public void getTranslation_reports_a_missing_name_language_or_file()
    {
        LoadParametersV1 parameters = new Recorder().Load();
        // "unknown" has no entry and "farewell" has no text for "de". Both report the detail
        // "string_translation_" followed by the name.
        Assert.Equal("string_translation_unknown", Recorder.Action(StringTranslation.getTranslation("unknown", parameters, typeof(CommonTests).Assembly)).Item2.Value);
        Assert.Equal("string_translation_farewell", Recorder.Action(StringTranslation.getTranslation("farewell", parameters, typeof(CommonTests).Assembly)).Item2.Value);
        // The core library holds no Translation.json, so the lookup fails before any name is read.
        Tuple<string, FSharpOption<string>> noFile = Recorder.Action(StringTranslation.getTranslation("greeting", parameters, typeof(object).Assembly));
        Assert.Equal("failure_missing_item", noFile.Item1);
        Assert.Equal("Translation.json", noFile.Item2.Value);
    }

    [Fact]
    public void BuildLocalDestinationPath_puts_the_build_under_ProgramData()
    {
        new Recorder().Load();
        Environment.SetEnvironmentVariable("ProgramData", "/programdata");
        // ProgramData, a fixed folder, the build number 1234 taken from version 1.2.1234, and the
        // subfolder, joined in that order.
        Assert.Equal("/programdata/MelvaTo/1234/logs", DirectoryUtilities.BuildLocalDestinationPath("addon", "logs", true).Value);
    }

    [Fact]
    public void BuildLocalDestinationPath_logs_and_tracks_a_failing_path()
    {
        Recorder recorder = new Recorder();
        recorder.Load();
        // A null subfolder makes building the path fail. The result is None, with exactly one log
        // call followed by one telemetry call.
        Assert.Null(DirectoryUtilities.BuildLocalDestinationPath("addon", null, true));
        Assert.Equal(2, recorder.Calls.Count);
        Assert.StartsWith("log Failed to create destination path: ", recorder.Calls[0]);
        Assert.StartsWith("track Failed to create destination path: ", recorder.Calls[1]);
    }

    [Fact]
    public void BuildLocalDestinationPath_without_loaded_parameters_is_None()
    {
        // The parameter state is process-wide and keeps the latest Load; only a fresh domain has none.
        AppDomain fresh = AppDomain.CreateDomain("fresh", null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            fresh.DoCallBack(() => Assert.Null(DirectoryUtilities.BuildLocalDestinationPath("addon", "logs", true)));
        }
        finally
        {
            // Unloading in finally also removes the domain when the assertion fails.
            AppDomain.Unload(fresh);
        }
    }

    [Fact]
    public void ExecuteProcessWithExitCode_succeeds_on_exit_code_0()
    {
        Recorder recorder = new Recorder();
        recorder.Load();
        // A ReaverAdapter is passed because the Recorder's RunExecutableWithUserImpersonation
        // throws. The recorded calls trace the path, start, exit code 0, completion, and a last
        // track call with no details.
        Assert.True(ProcessUtilities.ExecuteProcessWithExitCode("addon", "/bin/true", new ReaverAdapter(), true).IsChoice1Of2);
        Assert.Equal(new[] { "track /bin/true", "log Starting executable: /bin/true", "track 0", "log Executable has completed with exit code: 0", "track " }, recorder.Calls);
    }

    [Fact]
    public void ExecuteProcessWithExitCode_fails_on_a_non_zero_or_no_exit_code()
    {
        new Recorder().Load();
        // /bin/false exits with 1, which is reported as driver_install_failure with the exit code
        // in the detail.
        Tuple<string, FSharpOption<string>> failed = Recorder.Action(ProcessUtilities.ExecuteProcessWithExitCode("addon", "/bin/false", new ReaverAdapter(), false));
        Assert.Equal("driver_install_failure", failed.Item1);
        Assert.Equal("Exit Code: 1", failed.Item2.Value);

        // A program that cannot start makes ReaverAdapter return None, which is reported with the
        // path as the detail.
        Tuple<string, FSharpOption<string>> notStarted = Recorder.Action(ProcessUtilities.ExecuteProcessWithExitCode("addon", "/no/such/program", new ReaverAdapter(), false));
        Assert.Equal("failure_launch_executable", notStarted.Item1);
        Assert.Equal("/no/such/program", notStarted.Item2.Value);
    }
}

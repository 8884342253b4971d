/*
 * Reads a boolean setting from an app-state store and returns an F# two-way choice: the parsed
 * value on success, or a message saying why it failed. A missing key, unparsable text and a thrown
 * exception each map to their own failure message, so the lookup reports errors as values rather
 * than throwing. The shared either builder is exposed for composing such choices.
 */
using System;
using AddOn.Interfaces;
using System.Runtime.CompilerServices;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Control;
using Addon.Common;
using Microsoft.FSharp.Collections;

namespace Addon.Common
{
  [CompilationMapping(SourceConstructFlags.Module)]
  public static class ServiceTagUtilities
  {
    private static readonly FSharpx.Choice.EitherBuilder eitherBuilder = new FSharpx.Choice.EitherBuilder();

    [CompilationMapping(SourceConstructFlags.Value)]
    public static FSharpx.Choice.EitherBuilder either
    {
      get
      {
        return eitherBuilder;
      }
    }

    [CompilationArgumentCounts(new int[] {1, 1})]
    public static FSharpChoice<bool, Utilities.ChoiceMessage> GetBooleanValueFromAppstate(string appstateKey, AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate)
    {
      try
      {
        FSharpOption<string> entry = appstate.RequestEntry(appstateKey);
        // F# represents None as null, so a null option means the store has no entry for the key.
        if (entry == null)
        {
          return FSharpChoice<bool, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewAction(new Tuple<string, FSharpOption<string>>("missing_appstate_key", new FSharpOption<string>(ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, string>>(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("Failed to get value for appstate key %s")).Invoke(appstateKey)))));
        }
        else
        {
          string value = entry.Value;
          bool parsed;
          // TryParse accepts "True" or " false " in any letter case with surrounding whitespace,
          // but "1" or "yes" fail and take the failure_parse branch.
          bool success = Boolean.TryParse(value, out parsed);
          return !success ? FSharpChoice<bool, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewAction(new Tuple<string, FSharpOption<string>>("failure_parse", new FSharpOption<string>(ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, string>>(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("Failed to parse string '%s' into a boolean value.")).Invoke(value))))) : FSharpChoice<bool, Utilities.ChoiceMessage>.NewChoice1Of2(parsed);
        }
      }
      catch (Exception ex)
      {
        // Unwraps a RuntimeWrappedException so that the reported exception is the one carried
        // inside it.
        Exception e = !(ex is RuntimeWrappedException) ? ex : (Exception) ((RuntimeWrappedException) ex).WrappedException;
        // The method name is attached so callers can tell where the exception came from.
        return FSharpChoice<bool, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewExcept(new Tuple<Exception, string>(e, "GetBooleanValueFromAppstate")));
      }
    }
  }
}

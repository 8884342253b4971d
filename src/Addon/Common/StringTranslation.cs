using System;
using System.IO;
using System.Reflection;
using AddOn.Interfaces.V1;
using Addon.Common;
using FSharp.Data.Runtime;
using FSharp.Data.Runtime.BaseTypes;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace Addon.Common
{
    /// <summary>
    /// String translation is a utility module addon that can localize given strings into a compiled language from Translation.json.
    /// </summary>
    public static class StringTranslation
    {
        /// <summary>
        /// Use to get a translation for a given name.
        /// </summary>
        /// <param name="name">Name of the translated string item from Translation.json</param>
        /// <param name="loadParams">Necessary to retrieve translation based on the current system's language code.</param>
        /// <param name="notificationAssembly">Assembly of the notification deployment to retrieve Translation.json from, retrieved via Assembly.GetExecutingAssembly() called in the deployment itself.</param>
        /// <returns>Choice response holding either a Message with a detailed failure case or a string with the translation result</returns>
        public static FSharpChoice<string, Utilities.ChoiceMessage> getTranslation(string name, LoadParametersV1 loadParams, Assembly notificationAssembly)
        {
            try
            {
                // Translations are matched on this language string from the host locale.
                string language = loadParams.reaverAdapter.GetLocale().language;
                // Manifest names carry a namespace prefix, so the file is found below by the first
                // name containing Translation.json. No match gives failure_missing_item for
                // Translation.json.
                string[] resources = notificationAssembly.GetManifestResourceNames();

                return FSharpx.Choice.bind<string, string, Utilities.ChoiceMessage>(FSharpFunc<string, FSharpChoice<string, Utilities.ChoiceMessage>>.FromConverter((resourceName) => Utilities.useResource<StreamReader, FSharpChoice<string, Utilities.ChoiceMessage>>(Utilities.either, new StreamReader(notificationAssembly.GetManifestResourceStream(resourceName)), FSharpFunc<StreamReader, FSharpChoice<string, Utilities.ChoiceMessage>>.FromConverter((reader) =>
                {
                    string contents = reader.ReadToEnd();
                    // The file's root must be a JSON array of items.
                    IJsonDocument[] items = JsonRuntime.ConvertArray<IJsonDocument>(JsonDocument.Create(new StringReader(contents)), (t) => t);

                    // Takes the first item whose name matches and reads its translations array. It
                    // then takes the first entry whose language matches and returns its subString.
                    // A miss at either step yields None.
                    FSharpOption<string> translation = OptionModule.Bind(FSharpFunc<IJsonDocument[], FSharpOption<string>>.FromConverter((translations) => OptionModule.Map(FSharpFunc<IJsonDocument, string>.FromConverter((translationObj) =>
                    {
                        JsonValueOptionAndPath subStringObj = JsonRuntime.TryGetPropertyUnpackedWithPath(translationObj, "subString");

                        // A missing property raises an exception, which the catch below turns into
                        // failure_translation.
                        return JsonRuntime.GetNonOptionalValue<string>(subStringObj.Path, JsonRuntime.ConvertString("", subStringObj.JsonOpt), subStringObj.JsonOpt);
                    }), ArrayModule.TryFind(FSharpFunc<IJsonDocument, bool>.FromConverter((translationObj) =>
                    {
                        JsonValueOptionAndPath languageObj = JsonRuntime.TryGetPropertyUnpackedWithPath(translationObj, "language");

                        // Ordinal, case-sensitive comparison, so "en" and "EN" do not match.
                        return String.Equals(JsonRuntime.GetNonOptionalValue<string>(languageObj.Path, JsonRuntime.ConvertString("", languageObj.JsonOpt), languageObj.JsonOpt), language);
                    }), translations))), OptionModule.Map(FSharpFunc<IJsonDocument, IJsonDocument[]>.FromConverter((validObj) => JsonRuntime.ConvertArray<IJsonDocument>(JsonRuntime.GetPropertyPackedOrNull(validObj, "translations"), (t) => t)), ArrayModule.TryFind(FSharpFunc<IJsonDocument, bool>.FromConverter((jsonObj) =>
                    {
                        JsonValueOptionAndPath nameObj = JsonRuntime.TryGetPropertyUnpackedWithPath(jsonObj, "name");

                        return String.Equals(JsonRuntime.GetNonOptionalValue<string>(nameObj.Path, JsonRuntime.ConvertString("", nameObj.JsonOpt), nameObj.JsonOpt), name);
                    }), items)));

                    // None becomes failure_missing_item tagged string_translation_ plus the
                    // requested name.
                    return Utilities.optionToChoice<Utilities.ChoiceMessage, string>(Utilities.ChoiceMessage.NewAction(new Tuple<string, FSharpOption<string>>("failure_missing_item", FSharpOption<string>.Some("string_translation_" + name))), translation);
                }))), Utilities.optionToChoice<Utilities.ChoiceMessage, string>(Utilities.ChoiceMessage.NewAction(new Tuple<string, FSharpOption<string>>("failure_missing_item", FSharpOption<string>.Some("Translation.json"))), ArrayModule.TryFind(FSharpFunc<string, bool>.FromConverter((str) => str.Contains("Translation.json")), resources)));
            }
            catch (Exception e)
            {
                // Any exception, including a malformed file or a failed locale call, is returned
                // as a failure value rather than thrown.
                return FSharpChoice<string, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewExcept(new Tuple<Exception, string>(e, "failure_translation")));
            }
        }
    }
}

/*
 * Checks that the plug-in's texts follow the chosen language and fall back to English where a file
 * is missing, empty, broken or short of a key. The first test sets the config language and
 * compares localized keys with the words read from the lang folder beside the plug-in, then checks
 * that Auto follows the game's menu. The second loads a second copy of the assembly from a
 * temporary folder holding damaged files, and calls its non-public static LoadAll and
 * EnsureCurrent by reflection. Both tests restore Auto and English in finally, because
 * Localization.instance is shared by later tests.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Hearthfolk;
using Xunit;

public class LanguageTests : WorldTest
{
    /// <summary>
    /// Resolved from the plug-in assembly's location, so the tests read the very files shipped
    /// beside the DLL.
    /// </summary>
    private static readonly string LangDir = Path.Combine(Path.GetDirectoryName(typeof(HearthfolkPlugin).Assembly.Location), "lang");

    /// <summary>
    /// Expected words come from the JSON files themselves, so no assertion depends on a particular
    /// translation.
    /// </summary>
    private static Dictionary<string, string> Words(string language) =>
        System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(LangDir, language + ".json")));

    [Fact]
    public void TheInterfaceSpeaksTheChosenLanguage()
    {
        try
        {
            // Each name is parsed into the enum, so every shipped language name must match a
            // HearthfolkLanguage member or Enum.Parse throws.
            foreach (var language in HearthfolkLocalization.ShippedLanguages.Reverse())
            {
                HfConfig.Language.Value = (HearthfolkLanguage)System.Enum.Parse(typeof(HearthfolkLanguage), language);
                var words = Words(language);
                Assert.Equal(words["hf_manage"], Localization.instance.Localize("$hf_manage"));
                // Both sides are formatted with 10, so the placeholders are compared in use; a
                // text whose placeholder needs a second argument would throw FormatException here.
                Assert.Equal(string.Format(words["hf_need_coins"], 10), string.Format(Localization.instance.Localize("$hf_need_coins"), 10));
                Assert.Contains("Info: Hearthfolk[lang]: active language " + language, Log);
                // The panels' skin is rebuilt, with a system font where the game's cannot show the script.
                Assert.Equal(language == "Korean", HfGuiSkin.Get().font?.fontNames[0] == "Malgun Gothic");
            }

            // Auto follows the game's own language menu, and back.
            HfConfig.Language.Value = HearthfolkLanguage.Auto;
            Localization.instance.SetLanguage("Japanese");
            Assert.Equal(Words("Japanese")["hf_role_guard"], Localization.instance.Localize("$hf_role_guard"));
            Localization.instance.SetLanguage("English");
            Assert.Equal(Words("English")["hf_role_guard"], Localization.instance.Localize("$hf_role_guard"));
        }
        finally
        {
            // Runs even after a failed assertion, so the game is not left in another language.
            HfConfig.Language.Value = HearthfolkLanguage.Auto;
            Localization.instance.SetLanguage("English");
        }
    }

    [Fact]
    public void MissingEmptyOrBrokenTextsFallBackToEnglish()
    {
        // A copy of the plug-in beside a lang folder with a German file lacking a key, an empty French file and a
        // broken Italian one; the other languages have no file.
        var dir = Directory.CreateTempSubdirectory("hearthfolk-lang").FullName;
        Directory.CreateDirectory(Path.Combine(dir, "lang"));
        // The copied DLL sits beside the temporary lang folder; the warnings checked below name
        // files on that side.
        File.Copy(typeof(HearthfolkPlugin).Assembly.Location, Path.Combine(dir, "Hearthfolk.dll"));
        File.Copy(Path.Combine(LangDir, "English.json"), Path.Combine(dir, "lang", "English.json"));
        var german = Words("German");
        german.Remove("hf_manage");
        File.WriteAllText(Path.Combine(dir, "lang", "German.json"), System.Text.Json.JsonSerializer.Serialize(german));
        File.WriteAllText(Path.Combine(dir, "lang", "French.json"), "{ }");
        // The value is a number, not a string, so the file cannot be read as a string map and
        // Italian counts as broken.
        File.WriteAllText(Path.Combine(dir, "lang", "Italian.json"), "{ \"hf_manage\": 3 }");
        // The collectible load context gives the copy its own static state, while it still acts on
        // the game's shared Localization instance.
        var copy = new AssemblyLoadContext("lang-fallbacks", true).LoadFromAssemblyPath(Path.Combine(dir, "Hearthfolk.dll"));
        var localization = copy.GetType("Hearthfolk.HearthfolkLocalization");
        // GetMethod returns null if no such method exists, so a renamed method fails here with
        // NullReferenceException.
        void Call(string method) => localization.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);

        Call("LoadAll");
        Assert.Contains(Log, line => line.StartsWith("Warning: Hearthfolk[lang]: missing language file") && line.EndsWith("Russian.json"));
        Assert.Contains(Log, line => line.StartsWith("Warning: Hearthfolk[lang]: empty language file") && line.EndsWith("French.json"));
        Assert.Contains(Log, line => line.StartsWith("Error: Hearthfolk[lang]: Italian could not be read"));
        // English and German count; French (empty), Italian (broken) and the languages with no
        // file do not.
        Assert.Contains("Info: Hearthfolk[lang]: 2 languages loaded.", Log);
        try
        {
            // A broken file's language shows English; a missing key shows its English word.
            Localization.instance.SetLanguage("Italian");
            // The copy is told to pick up the game's new language before its texts are checked.
            Call("EnsureCurrent");
            Assert.Contains("Info: Hearthfolk[lang]: active language Italian (not translated, English is used)", Log);
            Assert.Equal(Words("English")["hf_role_guard"], Localization.instance.Localize("$hf_role_guard"));
            Localization.instance.SetLanguage("German");
            Call("EnsureCurrent");
            // German lacks only hf_manage, so that key shows English while hf_role_guard stays
            // German.
            Assert.Equal(Words("English")["hf_manage"], Localization.instance.Localize("$hf_manage"));
            Assert.Equal(german["hf_role_guard"], Localization.instance.Localize("$hf_role_guard"));
        }
        finally
        {
            Localization.instance.SetLanguage("English");
        }
    }
}

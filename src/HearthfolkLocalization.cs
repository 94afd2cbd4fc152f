using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Hearthfolk
{
    /// <summary>
    /// Interface languages for Hearthfolk.
    ///
    /// Each language is a flat JSON file, lang/{Name}.json, in the folder beside
    /// the DLL. Keys a language does not define fall back to English. When
    /// English is missing from the folder, a copy embedded in the assembly is used.
    /// </summary>
    internal static class HearthfolkLocalization
    {
        internal const string FallbackLanguage = "English";
        private const string ActiveMarkerKey = "hf_active_language";

        /// <summary>The languages whose texts the lang folder carries.</summary>
        internal static readonly string[] ShippedLanguages =
        {
            "English", "Italian", "French", "German",
            "Russian", "Chinese", "Japanese", "Korean"
        };

        /// <summary>Languages whose glyphs the base game's font cannot show.</summary>
        private static readonly HashSet<string> NonLatinLanguages =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "Russian", "Ukrainian", "Bulgarian", "Macedonian", "Serbian",
                "Chinese", "Chinese_Trad", "Japanese", "Korean",
                "Greek", "Georgian", "Hindi", "Thai"
            };

        /// <summary>Every language shipped that read cleanly, by name, with its translated texts.</summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Loaded =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);

        /// <summary>
        /// Null when the shown language has no file; English then stands in.
        /// </summary>
        private static Dictionary<string, string> _active;
        private static Dictionary<string, string> _fallback;
        private static string _activeLanguage;
        private static bool _hooked;

        /// <summary>
        /// Bumps when the language changes, so a consumer knows when its cached
        /// text may be stale.
        /// </summary>
        internal static int Revision { get; private set; }

        /// <summary>The language the interface currently shows.</summary>
        internal static string Language => _activeLanguage ?? FallbackLanguage;

        /// <summary>True while the shown language needs a font other than Valheim's own.</summary>
        internal static bool NeedsNonLatinFont => NonLatinLanguages.Contains(Language);

        internal static void Register()
        {
            LoadAll();
            PublishToJotunn();
            Hook();
        }

        internal static void EnsureCurrent()
        {
            EnsureLanguage();
        }

        private static void LoadAll()
        {
            var dir = LangDirectory();
            // With no lang folder nothing is read from disk and only the embedded English can
            // load.
            foreach (var name in dir != null ? ShippedLanguages : Array.Empty<string>())
            {
                var file = Path.Combine(dir, name + ".json");
                if (!File.Exists(file))
                {
                    Jotunn.Logger.LogWarning($"Hearthfolk[lang]: missing language file {file}");
                    continue;
                }

                try
                {
                    var text = File.ReadAllText(file, new UTF8Encoding(false));
                    var map = ParseFlatJson(text);
                    // An empty file is skipped so the language falls back to English rather than
                    // showing nothing.
                    if (map.Count == 0)
                    {
                        Jotunn.Logger.LogWarning($"Hearthfolk[lang]: empty language file {file}");
                        continue;
                    }
                    Loaded[name] = map;
                }
                catch (Exception e)
                {
                    Jotunn.Logger.LogError($"Hearthfolk[lang]: {name} could not be read: {e.Message}");
                }
            }

            // A DLL copied on its own must never lose its texts: the copy embedded
            // in the assembly is the last resort, and says so.
            if (!Loaded.ContainsKey(FallbackLanguage))
            {
                LoadEmbeddedEnglish();
            }

            // Null when neither the folder nor the assembly gave English; publishing then does
            // nothing for untranslated languages.
            Loaded.TryGetValue(FallbackLanguage, out _fallback);
            Jotunn.Logger.LogInfo(
                $"Hearthfolk[lang]: {Loaded.Count} languages loaded.");
        }

        private static void LoadEmbeddedEnglish()
        {
            const string resource = "Hearthfolk.English.json";
            try
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
                {
                    if (stream == null)
                    {
                        Jotunn.Logger.LogError(
                            "Hearthfolk[lang]: no language file and no embedded English; the interface will show raw keys.");
                        return;
                    }
                    using (var reader = new StreamReader(stream, new UTF8Encoding(false)))
                    {
                        var map = ParseFlatJson(reader.ReadToEnd());
                        if (map.Count > 0)
                        {
                            Loaded[FallbackLanguage] = map;
                            Jotunn.Logger.LogWarning(
                                "Hearthfolk[lang]: lang/English.json was not found beside the DLL; using the copy embedded in the assembly. Only English is available until the lang folder is restored.");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError($"Hearthfolk[lang]: embedded English could not be read: {e.Message}");
            }
        }

        private static void PublishToJotunn()
        {
            CustomLocalization localization;
            try
            {
                localization = LocalizationManager.Instance.GetLocalization();
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError($"Hearthfolk[lang]: Jotunn localization unavailable: {e.Message}");
                return;
            }

            // Register every dictionary rather than only English.
            foreach (var pair in Loaded)
            {
                try
                {
                    var language = pair.Key;
                    // AddTranslation takes the language by ref, so a local copy is passed rather
                    // than the loop key.
                    localization.AddTranslation(ref language, pair.Value);
                }
                catch (Exception e)
                {
                    Jotunn.Logger.LogError($"Hearthfolk[lang]: {pair.Key} could not be registered: {e.Message}");
                }
            }
        }

        private static void Hook()
        {
            // Handlers are attached once, however often Register runs.
            if (_hooked)
            {
                return;
            }
            _hooked = true;

            if (HfConfig.Language != null)
            {
                HfConfig.Language.SettingChanged += (_, __) => Invalidate();
            }

            // The game raises this when its own menu chooses a language.
            try
            {
                Localization.OnLanguageChange += Invalidate;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning($"Hearthfolk[lang]: language change event not hooked: {e.Message}");
            }
        }

        /// <summary>
        /// The language the interface should show. An explicit Hearthfolk
        /// setting wins over the game's own; "Auto" follows the game.
        /// </summary>
        private static void EnsureLanguage()
        {
            var language = SelectedLanguage();
            if (!string.Equals(language, _activeLanguage, StringComparison.Ordinal))
            {
                _activeLanguage = language;
                // A language without a file leaves _active null, so English is published instead.
                Loaded.TryGetValue(language, out _active);
                // Increments on every language change, including a reset by Invalidate.
                Revision++;
                Jotunn.Logger.LogInfo(
                    $"Hearthfolk[lang]: active language {language}" +
                    (_active == null ? " (not translated, English is used)" : string.Empty));
                PublishActiveToValheim();
                return;
            }

            // Even when the language is unchanged, the game may have rebuilt its
            // word list since it was last written. Checking one marker is a
            // dictionary lookup and avoids rewriting every text each time.
            if (!MarkerIntact())
            {
                PublishActiveToValheim();
            }
        }

        /// <summary>"Auto" is not a language; it asks Valheim which one it is using.</summary>
        private static string SelectedLanguage()
        {
            // A missing setting is taken as Auto.
            var choice = HfConfig.Language != null ? HfConfig.Language.Value : HearthfolkLanguage.Auto;
            if (choice != HearthfolkLanguage.Auto)
            {
                return choice.ToString();
            }

            try
            {
                var game = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : null;
                // An empty or failing answer from the game falls back to English.
                return string.IsNullOrEmpty(game) ? FallbackLanguage : game;
            }
            catch
            {
                return FallbackLanguage;
            }
        }

        /// <summary>
        /// Writes the active language's texts into Valheim's own word list next
        /// to the game's.
        ///
        /// English is added first, for any key the active language does not
        /// define.
        /// </summary>
        private static void PublishActiveToValheim()
        {
            var active = _active ?? _fallback;
            if (active == null)
            {
                return;
            }

            var localization = SafeLocalization();
            if (localization == null)
            {
                return;
            }

            try
            {
                // English goes first so the active language overwrites every key it defines;
                // skipped when English is itself active.
                if (_fallback != null && !ReferenceEquals(active, _fallback))
                {
                    foreach (var pair in _fallback)
                    {
                        localization.AddWord(pair.Key, pair.Value);
                    }
                }

                foreach (var pair in active)
                {
                    localization.AddWord(pair.Key, pair.Value);
                }

                // Marker that lets MarkerIntact notice when the word list is rebuilt.
                localization.AddWord(ActiveMarkerKey, Language);

                // Drop cached lookups so the new words show.
                localization.m_cache?.EvictAll();
                Jotunn.Logger.LogInfo(
                    $"Hearthfolk[lang]: texts rewritten into Valheim as {Language} " +
                    $"({active.Count} keys).");
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning(
                    $"Hearthfolk[lang]: texts not rewritten into Valheim: {e.Message}");
            }
        }

        private static Localization SafeLocalization()
        {
            try
            {
                return Localization.instance;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// True while Valheim's word list still holds the marker for the shown
        /// language. Cheaper than rewriting the whole dictionary each time.
        /// </summary>
        private static bool MarkerIntact()
        {
            try
            {
                var instance = Localization.instance;
                if (instance?.m_translations == null)
                {
                    // With no word list to check, the texts are reported intact so nothing is
                    // rewritten.
                    return true;
                }

                return instance.m_translations.TryGetValue(ActiveMarkerKey, out var found)
                    && string.Equals(found, Language, StringComparison.Ordinal);
            }
            catch
            {
                // Any failure counts as intact, so a failing check never loops rewrites.
                return true;
            }
        }

        private static void Invalidate()
        {
            // Clearing the language forces EnsureLanguage to treat any choice as a change and
            // republish.
            _activeLanguage = null;
            EnsureLanguage();
        }

        /// <summary>
        /// The lang folder sits next to the DLL. Resolved from Location rather
        /// than CodeBase, which begins with file:/// and is not a path.
        /// </summary>
        private static string LangDirectory()
        {
            try
            {
                var dllDir = Path.GetDirectoryName(
                    Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(dllDir))
                {
                    return null;
                }

                var dir = Path.Combine(dllDir, "lang");
                if (Directory.Exists(dir))
                {
                    return dir;
                }

                Jotunn.Logger.LogWarning($"Hearthfolk[lang]: language directory missing: {dir}");
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError($"Hearthfolk[lang]: language directory not resolved: {e.Message}");
            }
            return null;
        }

        // A language file is one flat object of key-to-string pairs. This reads
        // exactly that and throws on anything else rather than half-reading a
        // damaged file.
        private static Dictionary<string, string> ParseFlatJson(string text)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(text))
            {
                return result;
            }

            int i = 0;
            SkipWhitespace(text, ref i);
            if (i >= text.Length || text[i] != '{')
            {
                throw new FormatException("the file must start with an opening brace");
            }
            i++;

            while (true)
            {
                SkipWhitespace(text, ref i);
                if (i >= text.Length)
                {
                    throw new FormatException("the closing brace is missing");
                }
                if (text[i] == '}')
                {
                    break;
                }
                // Commas are skipped wherever they stand, so stray or trailing commas are
                // accepted.
                if (text[i] == ',')
                {
                    i++;
                    continue;
                }
                if (text[i] != '"')
                {
                    throw new FormatException($"expected a quoted key at character {i}");
                }

                var key = ReadString(text, ref i);
                SkipWhitespace(text, ref i);
                if (i >= text.Length || text[i] != ':')
                {
                    throw new FormatException($"missing colon after the key '{key}'");
                }
                i++;
                SkipWhitespace(text, ref i);
                if (i >= text.Length || text[i] != '"')
                {
                    throw new FormatException($"the value of '{key}' must be a string");
                }

                var value = ReadString(text, ref i);
                // Keys beginning with an underscore are notes to translators and
                // must never be published as a game word.
                if (key.Length > 0 && key[0] != '_')
                {
                    // A repeated key keeps its last value.
                    result[key] = value;
                }
            }

            return result;
        }

        private static void SkipWhitespace(string text, ref int i)
        {
            while (i < text.Length && char.IsWhiteSpace(text[i]))
            {
                i++;
            }
        }

        /// <summary>Reads a string starting at the opening quote and leaves the cursor past the closing one.</summary>
        private static string ReadString(string text, ref int i)
        {
            i++; // opening quote
            var sb = new StringBuilder();
            while (i < text.Length)
            {
                var c = text[i++];
                if (c == '"')
                {
                    return sb.ToString();
                }
                if (c != '\\')
                {
                    sb.Append(c);
                    continue;
                }

                // A backslash at the very end stops reading and reaches the unclosed string error.
                if (i >= text.Length)
                {
                    break;
                }
                var e = text[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case '/': sb.Append('/'); break;
                    case '\\': sb.Append('\\'); break;
                    case '"': sb.Append('"'); break;
                    case 'u':
                        if (i + 4 > text.Length)
                        {
                            throw new FormatException("truncated unicode escape");
                        }
                        sb.Append((char)Convert.ToInt32(text.Substring(i, 4), 16));
                        i += 4;
                        break;
                    default:
                        throw new FormatException($"unknown escape: {e}");
                }
            }

            throw new FormatException("string without a closing quote");
        }
    }
}

// Plain stand-in for Jotunn's LocalizationManager and CustomLocalization, written from Hearthfolk's calls.
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Entities
{
    /// <summary>Words by language, as a mod hands them to Jotunn.</summary>
    public sealed class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> _languages = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(ref string language, Dictionary<string, string> words)
        {
            if (!_languages.TryGetValue(language, out var map)) _languages[language] = map = new Dictionary<string, string>();
            foreach (var pair in words) map[pair.Key] = pair.Value;
        }
    }
}

namespace Jotunn.Managers
{
    public sealed class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization _localization = new CustomLocalization();
        public CustomLocalization GetLocalization() => _localization;
    }
}

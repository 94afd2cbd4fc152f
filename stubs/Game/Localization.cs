// Plain stand-in for the game's Localization (its word list and $token replacement), written from Hearthfolk's calls.
using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// Never evicts entries on its own, unlike a least-recently-used cache of fixed size. Only EvictAll
/// empties it.
/// </summary>
public class LRUCache<T>
{
    private readonly Dictionary<string, T> _items = new Dictionary<string, T>();
    public bool TryGetValue(string key, out T value) => _items.TryGetValue(key, out value);
    public void Put(string key, T value) => _items[key] = value;
    public void EvictAll() => _items.Clear();
}

public class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();
    public static event Action OnLanguageChange;

    public Dictionary<string, string> m_translations = new Dictionary<string, string>();
    public LRUCache<string> m_cache = new LRUCache<string>();
    private string _language = "English";

    private readonly Dictionary<string, string> m_gameWords = new Dictionary<string, string>();

    public string GetSelectedLanguage() => _language;

    /// <summary>The game's own word, kept across a rebuilt word list.</summary>
    public void AddGameWord(string key, string value)
    {
        m_gameWords[key] = value;
        AddWord(key, value);
    }

    /// <summary>The game's language menu: the word list is rebuilt and the change announced.</summary>
    public void SetLanguage(string language)
    {
        // No language files are loaded here, unlike in the game. Only the words given to
        // AddGameWord come back after a change of language.
        _language = language;
        m_translations.Clear();
        foreach (var pair in m_gameWords) m_translations[pair.Key] = pair.Value;
        m_cache.EvictAll();
        OnLanguageChange?.Invoke();
    }

    public void AddWord(string key, string value)
    {
        m_translations[key] = value;
        m_cache.EvictAll();
    }

    public string Localize(string text, params string[] words)
    {
        var result = Localize(text);
        for (int i = 0; i < words.Length; i++)
            result = result.Replace("$" + (i + 1), Localize(words[i]));
        return result;
    }

    /// <summary>Replaces each $word token known to the word list; unknown tokens stay as they are.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
        if (m_cache.TryGetValue(text, out var cached)) return cached;
        var sb = new StringBuilder();
        int i = 0;
        while (i < text.Length)
        {
            if (text[i] == '$')
            {
                int j = i + 1;
                while (j < text.Length && (char.IsLetterOrDigit(text[j]) || text[j] == '_')) j++;
                var token = text.Substring(i + 1, j - i - 1);
                if (token.Length > 0 && m_translations.TryGetValue(token, out var word)) { sb.Append(word); i = j; continue; }
                sb.Append(text, i, j - i);
                i = j;
                continue;
            }
            sb.Append(text[i++]);
        }
        var localized = sb.ToString();
        m_cache.Put(text, localized);
        return localized;
    }
}

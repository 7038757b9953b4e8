/*
 * Resolves UI strings for the current app language from JSON tables embedded in the assembly. The
 * language comes from the configured setting or, through LanguageFor, from the OS UI culture. T
 * looks the key up in that language's table, which is loaded and cached per language on first use,
 * and then falls back. F formats the resolved text with the current culture.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace TypeEcho.Windows;

/// <summary>
/// Immediate app-language switch: all UI strings resolve through the current resolved
/// language, falling back to English and then to the key itself when a translation is missing.
/// </summary>
public static class L10n
{
    public static readonly string[] SupportedLanguages = { "en", "zh-Hans", "ja", "ko", "es" };
    public static string CurrentLanguage { get; private set; } = LanguageFor(new[] { System.Globalization.CultureInfo.CurrentUICulture.Name });

    public static void SetUiLanguage(string configured) =>
        CurrentLanguage = configured != "system" && SupportedLanguages.Contains(configured)
            ? configured
            : LanguageFor(new[] { System.Globalization.CultureInfo.CurrentUICulture.Name });

    public static string LanguageFor(IEnumerable<string> preferredLanguages)
    {
        foreach (var preferred in preferredLanguages)
        {
            // Region and script are matched by prefix: "ja_JP" becomes "ja-jp" and maps to "ja",
            // and any zh variant maps to "zh-Hans". An unmatched entry such as "fr-FR" moves on to
            // the next preference, and "en" is used when none match.
            var normalized = preferred.Replace('_', '-').ToLowerInvariant();
            if (normalized.StartsWith("zh")) return "zh-Hans";
            foreach (var language in SupportedLanguages)
            {
                var code = language.ToLowerInvariant();
                if (normalized == code || normalized.StartsWith(code + "-")) return language;
            }
        }
        return "en";
    }

    private static readonly ConcurrentDictionary<string, Dictionary<string, string>> Tables = new();

    private static Dictionary<string, string> TableFor(string language) =>
        Tables.GetOrAdd(language, LoadTable);

    /// <summary>
    /// A missing resource, a non-object root or a parse error yields an empty table, which GetOrAdd
    /// caches, so that language keeps falling back for the rest of the process; non-string values
    /// are skipped.
    /// </summary>
    private static Dictionary<string, string> LoadTable(string language)
    {
        var table = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            var resourceName = "TypeEcho.Windows.UI.Strings." + language + ".json";
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            if (stream == null) return table;
            using var document = JsonDocument.Parse(stream);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return table;
            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (property.Value.ValueKind == JsonValueKind.String)
                    table[property.Name] = property.Value.GetString() ?? "";
            }
        }
        catch
        {
            // Missing/malformed table — the caller falls back to English, then the key.
        }
        return table;
    }

    public static string T(string key)
    {
        if (TableFor(CurrentLanguage).TryGetValue(key, out var value)) return value;
        // For zh-Hans a missing key is returned as is, skipping the English table.
        if (CurrentLanguage == "zh-Hans") return key;
        if (TableFor("en").TryGetValue(key, out var english)) return english;
        return key;
    }

    /// <summary>
    /// string.Format throws a FormatException if the translated text has a placeholder index beyond
    /// the supplied arguments.
    /// </summary>
    public static string F(string key, params object[] args) =>
        string.Format(System.Globalization.CultureInfo.CurrentCulture, T(key), args);
}

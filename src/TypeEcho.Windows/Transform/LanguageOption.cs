using System;
using System.Collections.Generic;
using System.Linq;

namespace TypeEcho.Windows;

/// <summary>
/// A user-selectable target language (explanation/coaching). The primary identity is
/// <see cref="Id"/> — an ISO 639-1 code (with <c>zh-Hans</c> for Chinese), which is what
/// settings store and prompts/caches reference. <see cref="DisplayName"/> is the endonym
/// shown in UI; <see cref="LocaleIdentifier"/> is the BCP-47 locale for voices/dictation.
/// </summary>
public sealed class LanguageOption
{
    public string Id { get; }
    public string DisplayName { get; }
    public string LocaleIdentifier { get; }

    private LanguageOption(string id, string displayName, string localeIdentifier)
    {
        Id = id;
        DisplayName = displayName;
        LocaleIdentifier = localeIdentifier;
    }

    public static readonly IReadOnlyList<LanguageOption> Supported = new List<LanguageOption>
    {
        new("zh-Hans", "中文（简体）", "zh-CN"),
        new("en", "English", "en-US"),
        new("ja", "日本語", "ja-JP"),
        new("ko", "한국어", "ko-KR"),
        new("de", "Deutsch", "de-DE"),
        new("fr", "Français", "fr-FR"),
        new("es", "Español", "es-ES"),
        new("pt", "Português", "pt-PT"),
        new("it", "Italiano", "it-IT"),
        new("ru", "Русский", "ru-RU"),
    };

    public static LanguageOption? Option(string id) => Supported.FirstOrDefault(o => o.Id == Normalized(id));

    /// <summary>
    /// Canonicalizes our own preset spellings (e.g. <c>zh</c> → <c>zh-Hans</c>) so callers
    /// aren't sensitive to legacy/absent region. Unknown identifiers are returned unchanged.
    /// </summary>
    public static string Normalized(string id)
    {
        var lowercased = id.ToLowerInvariant();
        if (lowercased.StartsWith("zh")) return "zh-Hans";
        if (lowercased.StartsWith("en")) return "en";
        if (lowercased.StartsWith("ja")) return "ja";
        if (lowercased.StartsWith("ko")) return "ko";
        if (lowercased.StartsWith("de")) return "de";
        if (lowercased.StartsWith("fr")) return "fr";
        if (lowercased.StartsWith("es")) return "es";
        if (lowercased.StartsWith("pt")) return "pt";
        if (lowercased.StartsWith("it")) return "it";
        if (lowercased.StartsWith("ru")) return "ru";
        return id;
    }

    // Human-readable label for a language code in the 语言 history column.
    public static string Name(string id)
    {
        if (id == "unknown") return "未知语言";
        return Option(id)?.DisplayName ?? id;
    }

    public static string Locale(string id) => Option(id)?.LocaleIdentifier ?? "en-US";
}

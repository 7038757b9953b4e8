/*
 * Holds small value types for language handling and the text cleanup applied before input is
 * stored or sent on. InputTextPreprocessor.Prepare strips IME pinyin marks and trims the text. It
 * returns null for empty text or a bare domain name, and the expression store then drops or
 * refuses that item. TranslationContext.Make normalizes the source and target codes and resolves
 * the explanation language through the parsed policy, giving a snapshot compared by its four
 * strings.
 */
using System;
using System.Text.RegularExpressions;

namespace TypeEcho.Windows;

/// <summary>A detected language with its confidence.</summary>
public readonly struct LanguageDetection
{
    public string? Language { get; }
    public double Confidence { get; }

    public LanguageDetection(string? language, double confidence)
    {
        Language = language;
        Confidence = confidence;
    }
}

/// <summary>Whether input should be processed, with the source language and its confidence.</summary>
public readonly struct LanguageProcessingDecision
{
    public bool ShouldProcess { get; }
    public string SourceLanguage { get; }
    public double Confidence { get; }

    public LanguageProcessingDecision(bool shouldProcess, string sourceLanguage, double confidence)
    {
        ShouldProcess = shouldProcess;
        SourceLanguage = sourceLanguage;
        Confidence = confidence;
    }
}

/// <summary>Conservative local spelling repairs/filters before an expression reaches storage or a model.</summary>
public static class InputTextPreprocessor
{
    /// <summary>
    /// Matches an input made only of dot-separated labels (letters, digits, inner hyphens, up to 63
    /// characters each) that ends in an alphabetic or xn-- top-level label, with an optional final
    /// dot: "example.com." matches, while "a.b" and "see example.com" do not.
    /// </summary>
    private static readonly Regex BareDomainRegex = new(
        @"^(?:[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.)+(?:[a-z]{2,63}|xn--[a-z0-9-]{2,59})\.?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Exact Mandarin pinyin marks emitted by an IME before the Hanzi candidate.
    private static readonly Regex MarkedPinyinRegex = new(
        @"[a-z]+(?:['’""“”][a-z]+)+(?=[㐀-䶿一-鿿])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Removes a trailing apostrophe-joined romanization that follows Han text after spaces, so "你好
    /// ni'hao" becomes "你好".
    /// </summary>
    private static readonly Regex HanSandwichPinyinRegex = new(
        @"(?<=[一-鿿])[ \t]+[A-Za-z]+(?:['’""“”][A-Za-z]+)+$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex MultiSpaceRegex = new(@"[ \t]{2,}", RegexOptions.Compiled);

    public static string? Prepare(string input)
    {
        // Example: "ni'hao你好 " loses the pinyin prefix to give "你好 ", then trims to "你好"; text
        // that trims to empty or is a bare domain gives null, which callers treat as filtered
        // input.
        var cleaned = RemoveMarkedPinyinArtifacts(input).Trim();
        return cleaned.Length == 0 || IsBareDomain(cleaned) ? null : cleaned;
    }

    public static bool IsBareDomain(string input) => BareDomainRegex.IsMatch(input.Trim());

    public static string RemoveMarkedPinyinArtifacts(string input)
    {
        // The sandwich pass and the space-collapsing pass run only after a marked pinyin hit, so
        // any other text comes back unchanged, spacing included.
        if (!MarkedPinyinRegex.IsMatch(input)) return input;
        var cleaned = MarkedPinyinRegex.Replace(input, "");
        cleaned = HanSandwichPinyinRegex.Replace(cleaned, "");
        return MultiSpaceRegex.Replace(cleaned, " ");
    }
}

/// <summary>Immutable snapshot of the languages used for one translation; compared by value.</summary>
public readonly struct TranslationContext : IEquatable<TranslationContext>
{
    public string UiLanguage { get; }
    public string SourceLanguage { get; }
    public string TargetLanguage { get; }
    public string ExplanationLanguage { get; }

    public TranslationContext(string uiLanguage, string sourceLanguage, string targetLanguage, string explanationLanguage)
    {
        UiLanguage = uiLanguage;
        SourceLanguage = sourceLanguage;
        TargetLanguage = targetLanguage;
        ExplanationLanguage = explanationLanguage;
    }

    public static TranslationContext Make(
        string sourceLanguage, string targetLanguage, string explanationPolicy,
        string manualExplanationLanguage, string? uiLanguage = null)
    {
        var ui = uiLanguage ?? L10n.CurrentLanguage;
        // Source keeps unrecognized codes as given, so "unknown" survives for the Source policy's
        // fallback, while a target outside the supported list becomes "en".
        var source = LanguageOption.Normalized(sourceLanguage);
        var target = LanguageOption.Option(targetLanguage)?.Id ?? "en";
        var policy = ExplanationLanguagePolicyParser.Parse(explanationPolicy);
        return new TranslationContext(ui, source, target,
            policy.Resolve(ui, source, target, manualExplanationLanguage));
    }

    public bool Equals(TranslationContext other) =>
        UiLanguage == other.UiLanguage && SourceLanguage == other.SourceLanguage
        && TargetLanguage == other.TargetLanguage && ExplanationLanguage == other.ExplanationLanguage;

    public override bool Equals(object? obj) => obj is TranslationContext other && Equals(other);

    public override int GetHashCode() =>
        HashCode.Combine(UiLanguage, SourceLanguage, TargetLanguage, ExplanationLanguage);
}

namespace TypeEcho.Windows;

public static class ExplanationLanguagePolicyParser
{
    // Parsing is separated so configuration can reject invalid values instead of mistaking
    // them for the valid UI-language default.
    public static bool IsValid(string value) =>
        value is "system" or "source" or "target" or "manual";

    public static ExplanationLanguagePolicy Parse(string value) => value switch
    {
        "source" => ExplanationLanguagePolicy.Source,
        "target" => ExplanationLanguagePolicy.Target,
        "manual" => ExplanationLanguagePolicy.Manual,
        _ => ExplanationLanguagePolicy.System,
    };
}

public static class ExplanationLanguagePolicyExtensions
{
    /// <summary>Resolves the user-selected source, target, or manual application language policy.</summary>
    public static string Resolve(this ExplanationLanguagePolicy policy,
        string uiLanguage, string sourceLanguage, string targetLanguage, string manualLanguage) => policy switch
    {
        ExplanationLanguagePolicy.System => uiLanguage,
        ExplanationLanguagePolicy.Source => sourceLanguage == "unknown" ? uiLanguage : sourceLanguage,
        ExplanationLanguagePolicy.Target => targetLanguage,
        _ => LanguageOption.Option(manualLanguage)?.Id ?? uiLanguage,
    };
}

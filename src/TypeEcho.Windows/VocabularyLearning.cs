/*
 * Defines three enums for review ratings, explanation-language policy and recall assessment, each
 * numbered from zero in declared order.
 */
namespace TypeEcho.Windows;

public enum ReviewRating
{
    Unfamiliar,
    Familiar,
    Understood,
}

public enum ExplanationLanguagePolicy
{
    System,
    Source,
    Target,
    Manual,
}

public enum RecallAssessment
{
    Natural,
    KeyPhraseUsed,
    Different,
    NeedsWork,
}

/*
 * Detects the language of typed text, decides whether it should be processed, and turns rewritten
 * expressions into scored learning material with spaced review. Detect classifies text first by
 * Unicode script ranges and then by counting stop words. An ExpressionEvent and its
 * LearningCandidate from Evaluate can create a LearningItem through Promote or be merged into one
 * through Absorb, and Matches pairs a candidate with an item by target language, normalized intent
 * or key phrase. RecordReview, RecordRecall and RecordUsage update counters, recompute Mastery and
 * set the next due times that IsExposureDue and IsRecallDue read. RecallEvaluator grades a typed
 * answer into the RecallAssessment that RecordRecall consumes.
 */
using System.Text;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace TypeEcho.Windows;

public static class LanguageDetector
{
    /// <summary>
    /// Each entry pairs a language code with lowercase function words. A word listed under several
    /// languages, such as "la" in French, Spanish and Italian, adds a hit to every one of them,
    /// which lowers purity in DetectLatin.
    /// </summary>
    static readonly IReadOnlyList<(string Code, HashSet<string> Words)> StopWords =
    [
        ("en", ["the", "be", "is", "are", "was", "were", "been", "and", "of", "to", "in", "that", "have", "has", "had", "i", "you", "he", "she", "it", "we", "they", "for", "not", "no", "on", "with", "as", "do", "does", "did", "at", "this", "but", "by", "from", "or", "an", "a", "will", "would", "can", "could", "my", "your", "his", "her", "their", "our", "what", "which", "who", "when", "where", "how", "all", "one", "there", "here", "so", "if", "about", "up", "out", "me", "him", "us", "them"]),
        ("de", ["der", "die", "das", "den", "dem", "des", "ein", "eine", "einer", "einem", "einen", "und", "oder", "aber", "in", "im", "am", "an", "auf", "aus", "bei", "mit", "nach", "von", "zu", "zur", "zum", "für", "über", "unter", "ist", "sind", "war", "hat", "haben", "wird", "werden", "nicht", "kein", "sich", "ich", "du", "er", "sie", "es", "wir", "ihr", "man", "wie", "was", "wer", "wenn", "als", "auch", "noch", "schon", "nur", "sehr", "mehr", "dass"]),
        ("fr", ["le", "la", "les", "un", "une", "des", "du", "de", "et", "ou", "mais", "est", "sont", "être", "avoir", "ont", "dans", "sur", "sous", "avec", "sans", "pour", "par", "en", "au", "aux", "ce", "cet", "cette", "ces", "il", "elle", "ils", "elles", "on", "nous", "vous", "je", "tu", "ne", "pas", "plus", "que", "qui", "quand", "comme", "si", "très", "bien", "tout", "tous", "mon", "ton", "son", "ma", "ta", "sa"]),
        ("es", ["el", "la", "los", "las", "un", "una", "unos", "unas", "de", "del", "y", "o", "pero", "en", "con", "sin", "por", "para", "es", "son", "ser", "estar", "está", "están", "hay", "que", "como", "cuando", "donde", "quien", "este", "esta", "estos", "estas", "ese", "esa", "mi", "tu", "su", "me", "te", "se", "nos", "lo", "le", "les", "yo", "él", "ella", "muy", "más", "menos", "ya", "no", "sí", "también", "todo", "toda", "gracias", "hola", "bien", "ahora", "aquí"]),
        ("pt", ["o", "a", "os", "as", "um", "uma", "uns", "umas", "de", "do", "da", "dos", "das", "e", "ou", "mas", "em", "no", "na", "nos", "nas", "com", "sem", "por", "para", "é", "são", "ser", "estar", "está", "estão", "há", "que", "como", "quando", "onde", "quem", "este", "esta", "estes", "estas", "esse", "essa", "isso", "isto", "meu", "minha", "seu", "sua", "me", "te", "se", "nos", "eu", "ele", "ela", "você", "muito", "mais", "menos", "já", "não", "sim", "também", "tudo", "obrigado", "agora", "aqui"]),
        ("it", ["il", "lo", "la", "i", "gli", "le", "un", "una", "uno", "di", "del", "della", "dei", "degli", "delle", "e", "o", "ma", "in", "nel", "nella", "con", "senza", "per", "tra", "fra", "è", "sono", "essere", "avere", "ho", "hai", "ha", "hanno", "che", "come", "quando", "dove", "chi", "questo", "questa", "questi", "queste", "quello", "quella", "mio", "mia", "tuo", "tua", "suo", "sua", "mi", "ti", "si", "ci", "io", "lui", "lei", "noi", "voi", "molto", "più", "meno", "già", "non", "sì", "anche", "tutto", "tutta", "grazie", "ciao", "bene", "ora", "qui"])
    ];

    /// <summary>
    /// Returns (null, 0) for text with fewer than two letters. Otherwise script checks run first,
    /// and only text with at least four letters that no script rule claims falls through to
    /// stop-word matching.
    /// </summary>
    public static LanguageDetection Detect(string input)
    {
        var trimmed = input.Trim();
        // Runes are used so that a character outside the basic plane counts as one letter. Digits,
        // spaces and punctuation are dropped, so they never dilute the script ratios below.
        var letters = trimmed.EnumerateRunes().Where(Rune.IsLetter).Select(r => r.Value).ToList();
        if (letters.Count < 2)
        {
            return new LanguageDetection(null, 0);
        }

        // Counts the letters whose code point falls inside any of the given inclusive ranges.
        int CountIn(params (int Start, int End)[] ranges) =>
            letters.Count(v => ranges.Any(r => v >= r.Start && v <= r.End));

        var hiragana = CountIn((0x3040, 0x309F), (0x30A0, 0x30FF)); // kana unique to Japanese
        var hangul = CountIn((0x1100, 0x11FF), (0x3130, 0x318F), (0xAC00, 0xD7AF));
        var hanzi = CountIn((0x3400, 0x4DBF), (0x4E00, 0x9FFF));
        var cyrillic = CountIn((0x0400, 0x04FF));

        // Any kana at all decides Japanese before the Han ratio is checked. For example, "東京へ行く"
        // has five letters including two kana, so it returns "ja" rather than "zh-Hans".
        if (hiragana > 0) return new LanguageDetection("ja", 0.99);
        // A script wins only above a share of all letters: 30% for Hangul and Han, 50% for
        // Cyrillic. With ten letters, three Hangul letters return "ko" but two do not.
        if (hangul > 0 && (double)hangul / letters.Count >= 0.3) return new LanguageDetection("ko", 0.99);
        if (hanzi > 0 && (double)hanzi / letters.Count >= 0.3) return new LanguageDetection("zh-Hans", 0.92);
        if (cyrillic > 0 && (double)cyrillic / letters.Count >= 0.5) return new LanguageDetection("ru", 0.95);
        // Short text in other scripts, with two or three letters, is left undetected rather than
        // guessed from one or two stop words.
        if (letters.Count < 4) return new LanguageDetection(null, 0);

        return DetectLatin(trimmed);
    }

    /// <summary>
    /// Applies the same two-letter minimum as Detect. Trimming removes only whitespace, so running
    /// it on untrimmed input gives the same answer.
    /// </summary>
    public static bool ContainsTranslatableText(string input) =>
        input.EnumerateRunes().Count(Rune.IsLetter) >= 2;

    /// <summary>
    /// Returns whether to run, the source language it settled on, and the detector's confidence.
    /// </summary>
    public static LanguageProcessingDecision ProcessingDecision(string input, string configuredSource, string target, string sameLanguageAction)
    {
        if (!ContainsTranslatableText(input))
        {
            return new LanguageProcessingDecision(false, "unknown", 0);
        }
        var detection = Detect(input);
        // With "auto" the detected code is used, falling back to "unknown". Any other setting is
        // normalized and used as is, but the confidence still comes from detection.
        var resolved = configuredSource == "auto"
            ? detection.Language ?? "unknown"
            : LanguageOption.Normalized(configuredSource);
        // Skips only when the source equals the target and the action is exactly "skip". With
        // source "en", target "en" and action "skip" this gives false; any other action gives
        // true.
        var run = resolved != target || sameLanguageAction != "skip";
        return new LanguageProcessingDecision(run, resolved, detection.Confidence);
    }

    static LanguageDetection DetectLatin(string text)
    {
        // Splits on every run of characters that are neither letters nor combining marks, so
        // apostrophes and digits end a word while accented letters stay whole. Empty pieces left
        // by leading or trailing separators are removed.
        var words = Regex.Split(text.ToLowerInvariant(), "[^\\p{L}\\p{M}]+")
            .Where(t => t.Length > 0).ToList();
        if (words.Count == 0)
        {
            return new LanguageDetection(null, 0);
        }

        string? bestCode = null;
        var bestHits = 0;
        var totalHits = 0;
        foreach (var (code, list) in StopWords)
        {
            // Counts occurrences, so a repeated stop word adds one hit each time it appears.
            var hits = words.Count(list.Contains);
            if (hits == 0) continue;
            totalHits += hits;
            // The strict comparison keeps the earlier language in StopWords order when hit counts
            // tie.
            if (hits > bestHits) { bestHits = hits; bestCode = code; }
        }

        if (bestCode is null)
        {
            return new LanguageDetection(null, 0);
        }

        // For "la casa es bonita", Spanish gets two hits (la, es) while French and Italian each
        // get one (la). That gives coverage 2/4 = 0.5 and purity 2/4 = 0.5, so the result is null
        // with confidence 0.5. For "je suis très content", French gets two hits and no other
        // language gets any, so purity 1.0 lifts the confidence to 1.0.
        var coverage = (double)bestHits / words.Count;
        var purity = totalHits > 0 ? (double)bestHits / totalHits : 0;
        var confidence = Math.Max(coverage, purity);
        // The confidence is returned even when no language passes the 0.75 bar.
        return confidence >= 0.75
            ? new LanguageDetection(bestCode, confidence)
            : new LanguageDetection(null, confidence);
    }
}

/// <summary>
/// One captured input and its rewritten forms. The JSON attributes fix the stored field names.
/// </summary>
public sealed class ExpressionEvent
{
    [JsonPropertyName("id")] public Guid Id { get; set; }
    [JsonPropertyName("sourceText")] public string SourceText { get; set; } = "";
    [JsonPropertyName("sourceLanguage")] public string SourceLanguage { get; set; } = "";
    [JsonPropertyName("targetLanguage")] public string TargetLanguage { get; set; } = "";
    [JsonPropertyName("naturalExpression")] public string NaturalExpression { get; set; } = "";
    [JsonPropertyName("alternativeExpression")] public string AlternativeExpression { get; set; } = "";
    [JsonPropertyName("explanation")] public string Explanation { get; set; } = "";
    [JsonPropertyName("createdAt")] public DateTime CreatedAt { get; set; }
}

public sealed class LearningCandidate
{
    [JsonPropertyName("semanticIntent")] public string SemanticIntent { get; set; } = "";
    [JsonPropertyName("keyPhrase")] public string KeyPhrase { get; set; } = "";
    [JsonPropertyName("scenario")] public string Scenario { get; set; } = "";
    [JsonPropertyName("learningValue")] public double LearningValue { get; set; }
    [JsonPropertyName("state")] public CandidateState State { get; set; }
    [JsonPropertyName("reasons")] public List<CandidateReason> Reasons { get; set; } = [];
    [JsonPropertyName("targetLanguage")] public string? TargetLanguage { get; set; }

    /// <summary>
    /// Uses the same 0.8 bar that Evaluate uses to mark Worthy, and also excludes candidates that
    /// were already dismissed or promoted.
    /// </summary>
    [JsonIgnore] public bool IsWorthLearning => LearningValue >= 0.8 && State != CandidateState.Dismissed && State != CandidateState.Promoted;

    public static LearningCandidate Evaluate(
        string sourceText,
        string naturalExpression,
        string explanation,
        string topic,
        string sourceLanguage,
        string targetLanguage,
        string semanticIntent = "",
        string keyPhrase = "",
        string scenario = "")
    {
        // Backward-compatible callers derive the atoms from the old topic/explanation shape.
        var phrase = keyPhrase.Length == 0 ? ExtractKeyPhrase(explanation) : keyPhrase;
        // Intent and scenario both fall back to the topic when they are not given.
        var intent = semanticIntent.Length == 0 ? topic : semanticIntent;
        var scene = scenario.Length == 0 ? topic : scenario;

        // Scoring starts at 0.1 and adds fixed weights for each condition met. A three-word phrase
        // with an intent, differing languages and a 20-character natural expression without digits
        // sums to 0.9 and is Worthy. Without the intent it sums to 0.75 and is Collected.
        double value = 0.1;
        var reasons = new List<CandidateReason>();

        if (phrase.Length > 0)
        {
            value += 0.25;
            reasons.Add(CandidateReason.HasKeyPhrase);
            // An empty separator array splits on whitespace, and removing empty entries keeps
            // repeated spaces from inflating the word count.
            var wordCount = phrase.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries).Length;
            if (wordCount >= 2 && wordCount <= 6)
            {
                value += 0.15;
                reasons.Add(CandidateReason.ReusablePhrase);
            }
        }

        if (intent.Length > 0)
        {
            value += 0.15;
            reasons.Add(CandidateReason.HasSemanticIntent);
        }

        if (sourceLanguage != targetLanguage)
        {
            value += 0.10;
            reasons.Add(CandidateReason.CrossLanguageExpression);
        }

        // The length range is inclusive, and a single digit anywhere in the expression forfeits
        // the bonus.
        if (naturalExpression.Length is >= 8 and <= 120 && !naturalExpression.Any(char.IsDigit))
        {
            value += 0.15;
            reasons.Add(CandidateReason.ConciseExpression);
        }

        var clamped = Math.Min(value, 1.0);

        return new LearningCandidate
        {
            SemanticIntent = intent,
            KeyPhrase = phrase,
            Scenario = scene,
            LearningValue = clamped,
            Reasons = reasons,
            State = clamped >= 0.8 ? CandidateState.Worthy : CandidateState.Collected,
            TargetLanguage = targetLanguage
        };
    }

    /// <summary>
    /// Takes the text before the first separator found, testing separators in list order rather
    /// than by position. "break the ice: start talking" yields "break the ice", "a = b: c" yields
    /// "a", and text with no separator yields "".
    /// </summary>
    static string ExtractKeyPhrase(string explanation)
    {
        var t = explanation.Trim();
        if (t.Length == 0)
        {
            return "";
        }
        string[] seps = [" = ", "：", ":", "—", "–"];
        foreach (var sep in seps)
        {
            var index = t.IndexOf(sep, StringComparison.Ordinal);
            if (index >= 0)
            {
                return t[..index].Trim();
            }
        }
        return "";
    }
}

public sealed class LearningItem
{
    [JsonPropertyName("id")] public Guid Id { get; set; }
    [JsonPropertyName("semanticIntent")] public string SemanticIntent { get; set; } = "";
    [JsonPropertyName("sourceExamples")] public List<string> SourceExamples { get; set; } = [];
    [JsonPropertyName("naturalExpressions")] public List<string> NaturalExpressions { get; set; } = [];
    [JsonPropertyName("keyPhrases")] public List<string> KeyPhrases { get; set; } = [];
    [JsonPropertyName("scenario")] public string Scenario { get; set; } = "";
    [JsonPropertyName("targetLanguage")] public string? TargetLanguage { get; set; }
    [JsonPropertyName("exposureCount")] public int ExposureCount { get; set; }
    [JsonPropertyName("comprehensionCount")] public int ComprehensionCount { get; set; }
    /// <summary>
    /// When this is null, CalculatedMastery uses ComprehensionCount instead, which scores every
    /// counted review as 1.0. RecallScoreTotal falls back to SuccessfulRecalls in the same way.
    /// </summary>
    [JsonPropertyName("comprehensionScoreTotal")] public double? ComprehensionScoreTotal { get; set; }
    [JsonPropertyName("recallAttempts")] public int RecallAttempts { get; set; }
    [JsonPropertyName("successfulRecalls")] public int SuccessfulRecalls { get; set; }
    [JsonPropertyName("recallScoreTotal")] public double? RecallScoreTotal { get; set; }
    [JsonPropertyName("usageCount")] public int UsageCount { get; set; }
    [JsonPropertyName("mastery")] public double Mastery { get; set; }
    [JsonPropertyName("createdAt")] public DateTime CreatedAt { get; set; }
    [JsonPropertyName("lastExposedAt")] public DateTime? LastExposedAt { get; set; }
    [JsonPropertyName("lastUsedAt")] public DateTime? LastUsedAt { get; set; }
    [JsonPropertyName("nextReviewAt")] public DateTime? NextReviewAt { get; set; }
    [JsonPropertyName("nextExposureAt")] public DateTime? NextExposureAt { get; set; }
    [JsonPropertyName("nextRecallAt")] public DateTime? NextRecallAt { get; set; }

    /// <summary>
    /// Items with no stored target language are treated as English when matching.
    /// </summary>
    [JsonIgnore] public string EffectiveTargetLanguage => TargetLanguage ?? "en";

    /// <summary>
    /// The item reuses the event's id and counts the promotion as its first exposure. The score
    /// totals start at 0 rather than null, and the due dates are left null, so the item is due for
    /// exposure and recall at once.
    /// </summary>
    public static LearningItem Promote(ExpressionEvent evt, LearningCandidate candidate) => new()
    {
        Id = evt.Id,
        SemanticIntent = candidate.SemanticIntent,
        SourceExamples = [evt.SourceText],
        NaturalExpressions = [evt.NaturalExpression],
        KeyPhrases = candidate.KeyPhrase.Length > 0 ? [candidate.KeyPhrase] : [],
        Scenario = candidate.Scenario,
        TargetLanguage = evt.TargetLanguage,
        ExposureCount = 1,
        ComprehensionCount = 0,
        ComprehensionScoreTotal = 0,
        RecallAttempts = 0,
        SuccessfulRecalls = 0,
        RecallScoreTotal = 0,
        UsageCount = 0,
        Mastery = 0,
        CreatedAt = DateTime.UtcNow,
        LastExposedAt = DateTime.UtcNow
    };

    /// <summary>
    /// Merges by exact string equality and only fills intent or scenario when they are empty. It
    /// does not recompute Mastery or change any due date.
    /// </summary>
    public void Absorb(ExpressionEvent evt, LearningCandidate candidate)
    {
        if (!SourceExamples.Contains(evt.SourceText)) SourceExamples.Add(evt.SourceText);
        if (!NaturalExpressions.Contains(evt.NaturalExpression)) NaturalExpressions.Add(evt.NaturalExpression);
        if (candidate.KeyPhrase.Length > 0 && !KeyPhrases.Contains(candidate.KeyPhrase)) KeyPhrases.Add(candidate.KeyPhrase);
        if (SemanticIntent.Length == 0) SemanticIntent = candidate.SemanticIntent;
        if (Scenario.Length == 0) Scenario = candidate.Scenario;
        ExposureCount += 1;
        LastExposedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// A candidate's target language must match the item's when the candidate has one. Then intent
    /// or any key phrase must be equal after Norm, so "Break the ice!" matches "break the ice".
    /// </summary>
    public bool Matches(LearningCandidate candidate)
    {
        if (candidate.TargetLanguage is not null && candidate.TargetLanguage != EffectiveTargetLanguage)
        {
            return false;
        }
        var intent = Norm(candidate.SemanticIntent);
        if (intent.Length > 0 && Norm(SemanticIntent) == intent) return true;
        var phrase = Norm(candidate.KeyPhrase);
        return phrase.Length > 0 && KeyPhrases.Any(k => Norm(k) == phrase);
    }

    /// <summary>
    /// Uses NextExposureAt first, then NextReviewAt, and counts an item with neither as always due.
    /// </summary>
    public bool IsExposureDue(DateTime date) => (NextExposureAt ?? NextReviewAt ?? DateTime.MinValue) <= date;

    public bool IsRecallDue(DateTime date) => (NextRecallAt ?? NextReviewAt ?? DateTime.MinValue) <= date;

    /// <summary>Records passive comprehension only — never raises Mastery to mature status.</summary>
    public void RecordReview(DateTime now, ReviewRating rating = ReviewRating.Understood)
    {
        ExposureCount += 1;
        ComprehensionCount += 1;
        ComprehensionScoreTotal = (ComprehensionScoreTotal ?? 0) + rating.Score();
        LastExposedAt = now;
        // Reviews feed only the exposure term, weighted 0.25, so reviews alone can lift Mastery no
        // higher than 0.25.
        Mastery = CalculatedMastery;
        NextExposureAt = now.AddSeconds(rating.IntervalSeconds());
        // Clearing the shared fallback means IsRecallDue now depends on NextRecallAt alone and is
        // true at once if that is null.
        NextReviewAt = null;
    }

    public void RecordRecall(RecallAssessment assessment, DateTime now)
    {
        RecallAttempts += 1;
        // Natural (1.0) and KeyPhraseUsed (0.7) pass the 0.65 bar; Different (0.35) is recorded as
        // an attempt but not as a success.
        if (assessment.Score() >= 0.65) SuccessfulRecalls += 1;
        RecallScoreTotal = (RecallScoreTotal ?? 0) + assessment.Score();
        LastExposedAt = now;
        Mastery = CalculatedMastery;
        // The interval is chosen from the Mastery value just recomputed, so this attempt already
        // counts toward it.
        NextRecallAt = now.AddSeconds(assessment.IntervalSeconds(Mastery));
        NextReviewAt = null;
    }

    public void RecordRecall(bool success, DateTime now) => RecordRecall(success ? RecallAssessment.Natural : RecallAssessment.NeedsWork, now);

    /// <summary>
    /// Records at most one use per hour and returns false without changing anything when called
    /// sooner.
    /// </summary>
    public bool RecordUsage(DateTime now)
    {
        if (LastUsedAt is { } last && (now - last).TotalSeconds < 3600)
        {
            return false;
        }
        UsageCount += 1;
        LastUsedAt = now;
        Mastery = CalculatedMastery;
        var boosted = now.AddSeconds(604_800);
        // Moves the next recall to at least seven days out and never pulls an already later date
        // earlier.
        if (NextRecallAt is not { } next || next < boosted)
        {
            NextRecallAt = boosted;
        }
        return true;
    }

    [JsonIgnore]
    double CalculatedMastery
    {
        get
        {
            // Weighted blend of average review score, average recall score and uses capped at
            // three. Two reviews rated Understood and Familiar give 1.55/2 = 0.775, one Natural
            // recall gives 1.0, and one use gives 1/3. Together that is 0.194 + 0.5 + 0.083 ≈
            // 0.78.
            var exposure = ComprehensionCount > 0 ? Math.Min((ComprehensionScoreTotal ?? ComprehensionCount) / ComprehensionCount, 1.0) : 0.0;
            var recall = RecallAttempts > 0 ? Math.Min((RecallScoreTotal ?? SuccessfulRecalls) / RecallAttempts, 1.0) : 0.0;
            var usage = Math.Min(UsageCount / 3.0, 1.0);
            return Math.Min(exposure * 0.25 + recall * 0.5 + usage * 0.25, 1.0);
        }
    }

    /// <summary>
    /// Maps Mastery tiers to 14, 7, 3 or 1 days in seconds.
    /// </summary>
    [JsonIgnore]
    double ReviewIntervalSeconds => Mastery switch
    {
        >= 0.80 => 1_209_600,
        >= 0.55 => 604_800,
        >= 0.30 => 259_200,
        _ => 86_400
    };

    /// <summary>
    /// Lowercases the text and drops whitespace and punctuation characters. Symbols such as "=" are
    /// not punctuation to char.IsPunctuation, so they are kept.
    /// </summary>
    internal static string Norm(string value) =>
        new(value.ToLowerInvariant().Where(c => !char.IsWhiteSpace(c) && !char.IsPunctuation(c)).ToArray());
}

public static class ReviewRatingExtensions
{
    /// <summary>
    /// The default arm scores Understood and any other value as 1.0.
    /// </summary>
    public static double Score(this ReviewRating rating) => rating switch
    {
        ReviewRating.Unfamiliar => 0.0,
        ReviewRating.Familiar => 0.55,
        _ => 1.0
    };

    /// <summary>
    /// Gives 1, 3 or 7 days in seconds, so a better rating waits longer before the next exposure.
    /// </summary>
    public static double IntervalSeconds(this ReviewRating rating) => rating switch
    {
        ReviewRating.Unfamiliar => 86_400,
        ReviewRating.Familiar => 259_200,
        _ => 604_800
    };
}

public static class RecallAssessmentExtensions
{
    /// <summary>
    /// The default arm scores NeedsWork and any other value as 0.
    /// </summary>
    public static double Score(this RecallAssessment assessment) => assessment switch
    {
        RecallAssessment.Natural => 1.0,
        RecallAssessment.KeyPhraseUsed => 0.7,
        RecallAssessment.Different => 0.35,
        _ => 0.0
    };

    /// <summary>
    /// Only a Natural answer can earn more than three days. That is 14 days at mastery 0.8 or
    /// above, 7 days at 0.55 or above, and 3 days otherwise.
    /// </summary>
    public static double IntervalSeconds(this RecallAssessment assessment, double mastery) => assessment switch
    {
        RecallAssessment.NeedsWork => 86_400,
        RecallAssessment.Different => 172_800,
        RecallAssessment.KeyPhraseUsed => 259_200,
        _ => mastery >= 0.8 ? 1_209_600 : mastery >= 0.55 ? 604_800 : 259_200
    };
}

public static class RecallEvaluator
{
    /// <summary>
    /// Compares word sets, ignoring order and repeats, by overlap divided by union. "let's break
    /// the ice" against "let's break the ice now" scores 4/5 = 0.8, which is Natural. If no
    /// expression reaches 0.65, an answer containing every token of some key phrase is
    /// KeyPhraseUsed.
    /// </summary>
    public static RecallAssessment Assess(string answer, LearningItem item)
    {
        var answerTokens = Tokens(answer);
        if (answerTokens.Count == 0)
        {
            return RecallAssessment.NeedsWork;
        }

        var bestNaturalScore = 0.0;
        foreach (var expression in item.NaturalExpressions)
        {
            var expectedTokens = Tokens(expression);
            var union = new HashSet<string>(answerTokens);
            union.UnionWith(expectedTokens);
            if (union.Count == 0)
            {
                continue;
            }

            var overlap = new HashSet<string>(answerTokens);
            overlap.IntersectWith(expectedTokens);
            bestNaturalScore = Math.Max(bestNaturalScore, (double)overlap.Count / union.Count);
        }
        if (bestNaturalScore >= 0.65)
        {
            return RecallAssessment.Natural;
        }

        foreach (var phrase in item.KeyPhrases)
        {
            var phraseTokens = Tokens(phrase);
            if (phraseTokens.Count > 0 && phraseTokens.IsSubsetOf(answerTokens))
            {
                return RecallAssessment.KeyPhraseUsed;
            }
        }

        // An unmatched answer of two or more distinct tokens counts as a different attempt; one
        // token counts as needing work.
        return answerTokens.Count >= 2 ? RecallAssessment.Different : RecallAssessment.NeedsWork;
    }

    /// <summary>
    /// Counts exactly the two assessments whose scores pass RecordRecall's 0.65 success bar.
    /// </summary>
    public static bool IsSuccessful(string answer, LearningItem item)
    {
        var assessment = Assess(answer, item);
        return assessment is RecallAssessment.Natural or RecallAssessment.KeyPhraseUsed;
    }

    /// <summary>
    /// Letters, digits and the ASCII apostrophe stay inside a token. Every other character,
    /// including typographic quotes, ends it.
    /// </summary>
    static HashSet<string> Tokens(string text)
    {
        var tokens = new HashSet<string>();
        var current = new StringBuilder();

        void Flush()
        {
            if (current.Length > 0)
            {
                tokens.Add(current.ToString());
                current.Clear();
            }
        }

        var lowered = text.ToLowerInvariant();
        foreach (var c in lowered)
        {
            if (char.IsLetterOrDigit(c) || c == '\'')
            {
                current.Append(c);
            }
            else
            {
                Flush();
            }
        }
        // Emits the last token, which has no trailing separator to trigger Flush.
        Flush();

        return tokens;
    }
}

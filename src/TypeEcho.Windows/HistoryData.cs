using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TypeEcho.Windows;

public sealed class Expression
{
    [JsonPropertyName("id")] public Guid Id { get; set; } = Guid.NewGuid();
    [JsonPropertyName("raw")] public string Raw { get; set; } = "";
    [JsonPropertyName("natural")] public string Natural { get; set; } = "";
    [JsonPropertyName("simple")] public string Simple { get; set; } = "";
    [JsonPropertyName("tip")] public string Tip { get; set; } = "";
    [JsonPropertyName("topic")] public string Topic { get; set; } = "";
    [JsonPropertyName("starred")] public bool Starred { get; set; }
    [JsonPropertyName("createdAt")] public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    [JsonPropertyName("sourceLanguage")] public string SourceLanguage { get; set; } = "zh-Hans";
    [JsonPropertyName("targetLanguage")] public string TargetLanguage { get; set; } = "en";
    [JsonPropertyName("mode")] public string Mode { get; set; } = "natural";
    [JsonPropertyName("learningCandidate")] public LearningCandidate? Candidate { get; set; }
    [JsonPropertyName("learningItem")] public LearningItem? Item { get; set; }
    [JsonPropertyName("wordNotes")] public List<WordNote> WordNotes { get; set; } = new();

    public Expression() { }

    public Expression(Guid id, string raw, string natural, string simple = "", string tip = "",
        string topic = "", bool starred = false, DateTime? createdAt = null,
        string sourceLanguage = "zh-Hans", string targetLanguage = "en", string mode = "natural",
        LearningCandidate? candidate = null, LearningItem? item = null, List<WordNote>? wordNotes = null)
    {
        Id = id; Raw = raw; Natural = natural; Simple = simple; Tip = tip; Topic = topic; Starred = starred;
        CreatedAt = createdAt ?? DateTime.UtcNow;
        SourceLanguage = sourceLanguage; TargetLanguage = targetLanguage; Mode = mode;
        Candidate = candidate ?? LearningCandidate.Evaluate(raw, natural, tip, topic, sourceLanguage, targetLanguage);
        Candidate.TargetLanguage ??= targetLanguage;
        Item = item; WordNotes = wordNotes ?? new();
        if (starred && Item is null) { Candidate.State = CandidateState.Promoted; Item = LearningItem.Promote(Event, Candidate); }
    }

    [JsonIgnore]
    public ExpressionEvent Event => new()
    {
        Id = Id, SourceText = Raw, SourceLanguage = SourceLanguage,
        TargetLanguage = TargetLanguage, NaturalExpression = Natural,
        AlternativeExpression = Simple, Explanation = Tip, CreatedAt = CreatedAt
    };

    public void OnDecoded()
    {
        if (Id == Guid.Empty) Id = Guid.NewGuid();
        Candidate ??= LearningCandidate.Evaluate(Raw, Natural, Tip, Topic, SourceLanguage, TargetLanguage);
        Candidate.TargetLanguage ??= TargetLanguage;
        if (Starred && Item is null) { Candidate.State = CandidateState.Promoted; Item = LearningItem.Promote(Event, Candidate); }
    }
}

public sealed class WordNote
{
    [JsonPropertyName("word")] public string Word { get; set; } = "";
    [JsonPropertyName("pronunciation")] public string Pronunciation { get; set; } = "";
    [JsonPropertyName("translation")] public string Translation { get; set; } = "";
    [JsonPropertyName("pos")] public string Pos { get; set; } = "";
    [JsonPropertyName("role")] public string Role { get; set; } = "";
}

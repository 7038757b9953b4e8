using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TypeEcho.Windows;

/// <summary>
/// The expression library, stored as JSON in the support directory. On first run the
/// file is seeded from the legacy <c>表达库.md</c> export.
/// </summary>
public static class ExpressionStore
{
    private static bool _migrated;
    private static bool _writesBlocked; // set when an undecodable file could not be set aside

    public static string FilePath => Path.Combine(Config.SupportDir, "expressions.json");
    private static string LegacyMarkdownPath => Path.Combine(Config.SupportDir, "表达库.md");
    private static string BackupPath => Path.Combine(Config.SupportDir, "expressions.backup.json");

    /// <summary>
    /// Fires after the store is saved.
    /// </summary>
    public static event Action? Changed;

    /// <summary>
    /// Seeds <c>expressions.json</c> from the legacy Markdown library
    /// (<c>表达库.md</c>) exactly once. Entries whose natural text trims
    /// to empty are dropped.
    /// </summary>
    public static void MigrateIfNeeded()
    {
        if (_migrated) return;
        _migrated = true;
        if (!File.Exists(LegacyMarkdownPath) || File.Exists(FilePath)) return;

        string text;
        try { text = File.ReadAllText(LegacyMarkdownPath); }
        catch { return; }

        var entries = new List<Expression>();
        var date = DateTime.UtcNow;
        var retainedFrom = date.AddDays(-7); // older sections start All()'s retention window now, or it would purge them at once
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                if (DateTime.TryParseExact(line.Substring(3).Trim(), "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
                    date = parsed;
            }
            else
            {
                if (line.StartsWith("- `", StringComparison.Ordinal))
                {
                    var close = line.IndexOf("` ", StringComparison.Ordinal);
                    if (close >= 0)
                    {
                        var naturalText = line.Substring(close + 2).Trim();
                        if (naturalText.Length == 0) continue;
                        entries.Add(new Expression(Guid.NewGuid(), naturalText, "", "", "", "", false, date > retainedFrom ? date : DateTime.UtcNow,
                            "zh-Hans", "en", "natural"));
                        continue;
                    }
                }
                if (line.Contains("- 🇺🇸 ") && entries.Count > 0)
                    entries[entries.Count - 1].Natural = ValueAfterMarker(line, "- 🇺🇸 ");
                else if (line.Contains("- 🗣 ") && entries.Count > 0)
                    entries[entries.Count - 1].Simple = ValueAfterMarker(line, "- 🗣 ");
                else if (line.Contains("- 📖 ") && entries.Count > 0)
                    entries[entries.Count - 1].Tip = ValueAfterMarker(line, "- 📖 ");
            }
        }
        entries.RemoveAll(e => e.Natural.Length == 0);
        foreach (var entry in entries) entry.OnDecoded();

        Save(entries);
        try
        {
            File.Move(LegacyMarkdownPath, Path.Combine(Config.SupportDir, "表达库.md.legacy"), true);
        }
        catch { }
        DebugLog($"expression library migrated: {entries.Count} entries");
    }

    private static string ValueAfterMarker(string line, string marker)
    {
        var index = line.IndexOf(marker, StringComparison.Ordinal);
        return index >= 0 ? line.Substring(index + marker.Length).Trim() : "";
    }

    public static List<Expression> All()
    {
        MigrateIfNeeded();
        if (!File.Exists(FilePath)) return new List<Expression>();
        string text;
        try { text = File.ReadAllText(FilePath); }
        catch
        {
            // Can never rewrite an unreadable file (permissions/locks) and could
            // never quarantine it — block writes and leave the file untouched.
            _writesBlocked = true;
            DebugLog("expression store unreadable, writes blocked");
            return new List<Expression>();
        }
        List<Expression>? all;
        try
        {
            all = JsonSerializer.Deserialize<List<Expression>>(text, StoreJson.Options) ?? new();
            foreach (var item in all) item.OnDecoded();
            _writesBlocked = false;
        }
        catch
        {
            var stamp = DateTime.Now.ToString("yyyy-MM-dd'T'HH-mm-ss", CultureInfo.InvariantCulture);
            var quarantined = Path.Combine(Config.SupportDir, "expressions.corrupt-" + stamp + ".json");
            try
            {
                File.Move(FilePath, quarantined);
                DebugLog("expression store decode failed, corrupt file quarantined");
                try
                {
                    var backup = File.ReadAllText(BackupPath);
                    var fromBackup = JsonSerializer.Deserialize<List<Expression>>(backup, StoreJson.Options);
                    if (fromBackup != null)
                    {
                        foreach (var item in fromBackup) item.OnDecoded();
                        AtomicFile.WriteText(FilePath, backup);
                        return fromBackup;
                    }
                }
                catch { }
                _writesBlocked = false; // empty/absent store; later saves are safe
            }
            catch
            {
                // Rename failed (locked/permissions) — the undecodable file must
                // not be overwritten even though the in-memory result is empty.
                _writesBlocked = true;
                DebugLog("expression store corrupt and cannot be quarantined, writes blocked");
            }
            return new List<Expression>();
        }

        var prepared = new List<Expression>();
        bool changed = false;
        foreach (var item in all)
        {
            var cleanedRaw = InputTextPreprocessor.Prepare(item.Raw);
            if (cleanedRaw == null)
            {
                changed = true; // filtered bare-domain items are removed on the next save
                continue;
            }
            if (cleanedRaw != item.Raw)
            {
                item.Raw = cleanedRaw;
                if (item.Item is { } memory)
                    memory.SourceExamples = memory.SourceExamples.Select(InputTextPreprocessor.Prepare).Where(s => s != null).Select(s => s!).ToList() is { Count: > 0 } examples ? examples
                        : new List<string> { cleanedRaw };
                changed = true; // markup was erased — normalize on the next save
            }
            prepared.Add(item);
        }
        all = prepared;
        // 7-day retention window over ordinary history.
        var cutoff = DateTime.UtcNow.AddDays(-7);
        var retained = all.Where(e => e.Starred || e.CreatedAt > cutoff).ToList();
        if (changed || retained.Count != all.Count) Save(retained);
        return retained;
    }

    /// <summary>
    /// Appends a new entry from a finished translation, unless an
    /// identical raw + natural pair already exists.
    /// </summary>
    public static Expression Add(string raw, CoachResult result)
    {
        var preparedRaw = InputTextPreprocessor.Prepare(raw)
            ?? throw new InvalidOperationException("ExpressionStore.Add received filtered input");
        var all = All();
        var duplicate = all.FirstOrDefault(e =>
            e.Raw == preparedRaw && e.Natural == result.Natural);
        if (duplicate != null) return duplicate;
        var entry = new Expression(
            Guid.NewGuid(), preparedRaw, result.Natural, result.Simple, result.Tip, result.Topic,
            false, DateTime.UtcNow, result.SourceLanguage, result.TargetLanguage, result.Mode,
            LearningCandidate.Evaluate(preparedRaw, result.Natural, result.Tip, result.Topic,
                result.SourceLanguage, result.TargetLanguage, result.SemanticIntent, result.KeyPhrase, result.Scenario),
            null, result.WordNotes);
        all.Add(entry);
        Save(all);
        return entry;
    }

    /// <summary>
    /// Toggles the learning marker. Starring promotes the source transformation into
    /// the matching reusable memory card; unsaving restores it to the candidate state.
    /// </summary>
    public static void SetStarred(Guid id, bool starred)
    {
        var all = All();
        var item = all.FirstOrDefault(e => e.Id == id);
        if (item == null) return;
        item.Starred = starred;
        item.Candidate ??= LearningCandidate.Evaluate(item.Raw, item.Natural, item.Tip, item.Topic,
            item.SourceLanguage, item.TargetLanguage);
        if (starred)
        {
            item.Candidate.State = CandidateState.Promoted;
            var evidence = item.Event;
            var matching = all.FirstOrDefault(e => e.Id != id && e.Item != null && e.Item.Matches(item.Candidate));
            var existingMemory = matching?.Item;
            if (existingMemory != null)
            {
                existingMemory.Absorb(evidence, item.Candidate);
                var memoryId = existingMemory.Id;
                foreach (var sibling in all.Where(e => e.Item is { } memory && memory.Id == memoryId))
                    sibling.Item = existingMemory;
                item.Item = existingMemory;
            }
            else if (item.Item == null)
            {
                // Promote only this exact source example into the reusable learning card.
                item.Item = LearningItem.Promote(evidence, item.Candidate);
            }
        }
        else
        {
            item.Item = null;
            item.Candidate.State = item.Candidate.LearningValue >= 0.8 ? CandidateState.Suggested : CandidateState.Optional;
        }
        Save(all);
    }

    /// <summary>Replaces one entry in place and saves (e.g. 锤炼 overwrite).</summary>
    public static void Update(Expression item)
    {
        var all = All();
        int index = all.FindIndex(e => e.Id == item.Id);
        if (index < 0) return;
        all[index] = item;
        Save(all);
    }

    public static List<LearningItem> LearningItems()
    {
        var memories = new Dictionary<Guid, LearningItem>();
        foreach (var entry in All())
        {
            if (entry.Item is { } memory)
            {
                memory.TargetLanguage ??= entry.TargetLanguage;
                memories[memory.Id] = memory;
            }
        }
        return memories.Values.OrderBy(m => m.NextReviewAt ?? DateTime.MinValue).ToList();
    }

    public static void UpdateLearningItem(LearningItem memory)
    {
        var all = All();
        bool changed = false;
        foreach (var entry in all.Where(e => e.Item?.Id == memory.Id))
        {
            entry.Item = memory;
            changed = true;
        }
        if (changed) Save(all);
    }

    /// <summary>Permanently suppresses a medium candidate (never applies to starred expressions).</summary>
    public static void DismissCandidate(Guid id)
    {
        var all = All();
        var item = all.FirstOrDefault(e => e.Id == id);
        if (item == null || item.Starred) return;
        item.Candidate ??= LearningCandidate.Evaluate(item.Raw, item.Natural, item.Tip, item.Topic,
            item.SourceLanguage, item.TargetLanguage);
        item.Candidate.State = CandidateState.Dismissed;
        Save(all);
    }

    /// <summary>Removes a reusable memory while preserving every source example.</summary>
    public static void RemoveLearningItem(Guid id)
    {
        var all = All();
        bool changed = false;
        foreach (var entry in all.Where(e => e.Item?.Id == id))
        {
            entry.Item = null;
            entry.Starred = false;
            if (entry.Candidate != null) entry.Candidate.State = CandidateState.Dismissed;
            changed = true;
        }
        if (changed) Save(all);
    }

    public static void RecordUsage(string text, string language, DateTime? now = null)
    {
        var timestamp = now ?? DateTime.UtcNow;
        var all = All();
        var normalizedText = text.ToLowerInvariant();
        var changes = new Dictionary<Guid, LearningItem>();
        foreach (var entry in all)
        {
            if (entry.Item is not { } memory || memory.EffectiveTargetLanguage != language) continue;
            if (!memory.KeyPhrases.Any(phrase =>
            {
                var value = phrase.Trim().ToLowerInvariant();
                return value.Length >= 3 && System.Text.RegularExpressions.Regex.IsMatch(normalizedText,
                    @"\b" + System.Text.RegularExpressions.Regex.Escape(value) + @"\b");
            })) continue;
            if (memory.RecordUsage(timestamp)) changes[memory.Id] = memory;
        }
        if (changes.Count == 0) return;
        foreach (var entry in all)
            if (entry.Item != null && changes.TryGetValue(entry.Item.Id, out var memory)) entry.Item = memory;
        Save(all);
    }

    /// <summary>Removes one entry by identity, leaving others untouched.</summary>
    public static void Remove(Guid id) =>
        Save(All().Where(e => e.Id != id).ToList());

    /// <summary>
    /// The most recently added non-empty entry, or null when the library is
    /// empty — a hand-edited empty natural is ignored (the prompt's insert
    /// target must carry text).
    /// </summary>
    public static Expression? LastEntry()
    {
        return All().LastOrDefault(e => e.Natural.Length > 0);
    }

    private static void Save(List<Expression> list)
    {
        if (_writesBlocked)
        {
            DebugLog("expression store writes blocked: the file needs manual attention");
            return;
        }
        try
        {
            var updated = JsonSerializer.Serialize(list, StoreJson.Options);
            if (File.Exists(FilePath))
            {
                var existing = File.ReadAllText(FilePath);
                try
                {
                    JsonSerializer.Deserialize<List<Expression>>(existing, StoreJson.Options);
                    AtomicFile.WriteText(BackupPath, existing);
                }
                catch { } // undecodable current file: keep the last good backup intact
            }
            AtomicFile.WriteText(FilePath, updated);
            Changed?.Invoke();
        }
        catch (Exception e)
        {
            DebugLog("expression store save failed: " + e.Message);
        }
    }

    private static void DebugLog(string message)
    {
    }
}

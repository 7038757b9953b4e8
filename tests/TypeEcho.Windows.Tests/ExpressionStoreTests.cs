using System.Reflection;
using System.Text.Json;
using Xunit;

namespace TypeEcho.Windows.Tests;

public class ExpressionStoreTests
{
    public ExpressionStoreTests()
    {
        ExpressionStore.MigrateIfNeeded();
        foreach (var file in Directory.GetFiles(Config.SupportDir, "expressions*.json")) File.Delete(file);
    }

    private static CoachResult Result(string natural, string keyPhrase = "", string intent = "") => new()
    {
        Natural = natural, KeyPhrase = keyPhrase, SemanticIntent = intent, SourceLanguage = "zh-Hans", TargetLanguage = "en",
    };

    private static Expression Stored(Guid id) => ExpressionStore.All().Single(e => e.Id == id);

    [Fact]
    public void Add_KeepsOneEntryPerRawAndNatural()
    {
        var first = ExpressionStore.Add("  今天就到这里吧 ", Result("Let's call it a day.", "call it a day", "结束工作"));
        var again = ExpressionStore.Add("今天就到这里吧", Result("Let's call it a day."));

        Assert.Equal(first.Id, again.Id);
        var entry = Assert.Single(ExpressionStore.All());
        Assert.Equal("今天就到这里吧", entry.Raw);
        Assert.Equal(CandidateState.Worthy, entry.Candidate!.State);
        Assert.Equal(entry.Id, ExpressionStore.LastEntry()!.Id);
        Assert.Throws<InvalidOperationException>(() => ExpressionStore.Add("example.com", Result("example.com")));
    }

    [Fact]
    public void SetStarred_PromotesAndMergesMatchingLearningItems()
    {
        var first = ExpressionStore.Add("今天就到这里吧", Result("Let's call it a day.", "call it a day", "结束工作"));
        var second = ExpressionStore.Add("我们收工吧", Result("Let's call it a day now.", "call it a day", "收工"));
        ExpressionStore.SetStarred(first.Id, true);
        ExpressionStore.SetStarred(second.Id, true);

        var memory = Assert.Single(ExpressionStore.LearningItems());
        Assert.Equal(first.Id, memory.Id);
        Assert.Equal(new[] { "今天就到这里吧", "我们收工吧" }, memory.SourceExamples);
        Assert.Equal(2, memory.ExposureCount);
        Assert.All(ExpressionStore.All(), e => Assert.Equal(CandidateState.Promoted, e.Candidate!.State));

        ExpressionStore.SetStarred(second.Id, false);
        Assert.Null(Stored(second.Id).Item);
        Assert.Equal(CandidateState.Suggested, Stored(second.Id).Candidate!.State);
    }

    [Fact]
    public void UnstarDismissAndRemove_ChangeOnlyTheirEntry()
    {
        var low = ExpressionStore.Add("嗨", Result("Hi"));
        var kept = ExpressionStore.Add("今天就到这里吧", Result("Let's call it a day.", "call it a day", "结束工作"));
        ExpressionStore.SetStarred(low.Id, true);
        ExpressionStore.SetStarred(low.Id, false);
        Assert.Equal(CandidateState.Optional, Stored(low.Id).Candidate!.State);

        ExpressionStore.DismissCandidate(low.Id);
        Assert.Equal(CandidateState.Dismissed, Stored(low.Id).Candidate!.State);
        ExpressionStore.SetStarred(kept.Id, true);
        ExpressionStore.DismissCandidate(kept.Id);
        Assert.Equal(CandidateState.Promoted, Stored(kept.Id).Candidate!.State);

        ExpressionStore.RemoveLearningItem(kept.Id);
        var unlearned = Stored(kept.Id);
        Assert.Equal((false, null, CandidateState.Dismissed), (unlearned.Starred, unlearned.Item, unlearned.Candidate!.State));
        Assert.Empty(ExpressionStore.LearningItems());

        unlearned.Natural = "Let's wrap it up.";
        ExpressionStore.Update(unlearned);
        Assert.Equal("Let's wrap it up.", Stored(kept.Id).Natural);
        ExpressionStore.Remove(low.Id);
        Assert.Equal(kept.Id, Assert.Single(ExpressionStore.All()).Id);
    }

    [Fact]
    public void RecordUsage_CountsKeyPhrasesOfTheTargetLanguageOncePerHour()
    {
        var entry = ExpressionStore.Add("今天就到这里吧", Result("Let's call it a day.", "call it a day", "结束工作"));
        ExpressionStore.SetStarred(entry.Id, true);
        var now = new DateTime(2026, 1, 5, 9, 0, 0, DateTimeKind.Utc);

        ExpressionStore.RecordUsage("OK, let's Call it a day!", "en", now);
        ExpressionStore.RecordUsage("call it a day", "en", now.AddMinutes(30));
        ExpressionStore.RecordUsage("call it a day", "ja", now.AddHours(2));
        ExpressionStore.RecordUsage("recall it a daylight", "en", now.AddHours(3));

        var memory = Assert.Single(ExpressionStore.LearningItems());
        Assert.Equal(1, memory.UsageCount);
        Assert.Equal(now, memory.LastUsedAt);
        Assert.Equal(now.AddDays(7), memory.NextRecallAt);

        memory.Mastery = 0.5;
        ExpressionStore.UpdateLearningItem(memory);
        Assert.Equal(0.5, Stored(entry.Id).Item!.Mastery);
    }

    [Fact]
    public void All_KeepsSevenDaysOfUnstarredHistoryAndDropsBareDomains()
    {
        var old = DateTime.UtcNow.AddDays(-8);
        var list = new List<Expression>
        {
            new(Guid.NewGuid(), "旧的", "Old one", createdAt: old),
            new(Guid.NewGuid(), "旧的收藏", "Old starred", starred: true, createdAt: old),
            new(Guid.NewGuid(), "新的", "New one"),
            new(Guid.NewGuid(), "example.com", "example.com"),
        };
        File.WriteAllText(ExpressionStore.FilePath, JsonSerializer.Serialize(list, StoreJson.Options));

        Assert.Equal(new[] { "Old starred", "New one" }, ExpressionStore.All().Select(e => e.Natural));
        Assert.Equal(2, JsonSerializer.Deserialize<List<Expression>>(File.ReadAllText(ExpressionStore.FilePath), StoreJson.Options)!.Count);
    }

    [Fact]
    public void All_QuarantinesACorruptFileAndRestoresTheBackup()
    {
        ExpressionStore.Add("第一句", Result("First one"));
        ExpressionStore.Add("第二句", Result("Second one"));
        File.WriteAllText(ExpressionStore.FilePath, "{ not json");

        Assert.Equal("First one", Assert.Single(ExpressionStore.All()).Natural);
        var quarantined = Assert.Single(Directory.GetFiles(Config.SupportDir, "expressions.corrupt-*.json"));
        Assert.Equal("{ not json", File.ReadAllText(quarantined));
        Assert.Equal("First one", Assert.Single(ExpressionStore.All()).Natural);
    }

    [Fact]
    public void MigrateIfNeeded_SeedsTheLibraryFromLegacyMarkdown()
    {
        var migrated = typeof(ExpressionStore).GetField("_migrated", BindingFlags.NonPublic | BindingFlags.Static)!;
        migrated.SetValue(null, false);
        var legacy = Path.Combine(Config.SupportDir, "表达库.md");
        File.WriteAllText(legacy, $"""
            # 表达库
            ## 2020-03-01
            - `09:00` 好久不见
              - 🇺🇸 Long time no see.
            ## {DateTime.Now:yyyy-MM-dd}
            - `10:00` 今天就到这里吧
              - 🇺🇸 Let's call it a day.
              - 🗣 Let's stop here.
              - 📖 call it a day = 收工
            - `10:05` 没有译文
            """);

        ExpressionStore.MigrateIfNeeded();

        var all = ExpressionStore.All();
        Assert.Equal(new[] { "Long time no see.", "Let's call it a day." }, all.Select(e => e.Natural));
        var entry = all[1];
        Assert.Equal(("今天就到这里吧", "Let's call it a day.", "Let's stop here.", "call it a day = 收工"),
            (entry.Raw, entry.Natural, entry.Simple, entry.Tip));
        Assert.False(File.Exists(legacy));
        Assert.True(File.Exists(legacy + ".legacy"));
    }
}

using Xunit;

namespace TypeEcho.Windows.Tests;

public class LearningTests
{
    private static readonly DateTime Now = new(2026, 3, 1, 8, 0, 0, DateTimeKind.Utc);

    private static LearningItem Item() => LearningItem.Promote(
        new ExpressionEvent { Id = Guid.NewGuid(), SourceText = "今天就到这里吧", NaturalExpression = "Let's call it a day.", TargetLanguage = "en" },
        LearningCandidate.Evaluate("今天就到这里吧", "Let's call it a day.", "", "", "zh-Hans", "en", "结束工作", "call it a day", "下班"));

    [Fact]
    public void Evaluate_ScoresTheCandidate()
    {
        var worthy = LearningCandidate.Evaluate("今天就到这里吧", "Let's call it a day.", "", "", "zh-Hans", "en", "结束工作", "call it a day", "下班");
        Assert.Equal(0.9, worthy.LearningValue, 6);
        Assert.Equal(CandidateState.Worthy, worthy.State);
        Assert.Equal(5, worthy.Reasons.Count);
        Assert.True(worthy.IsWorthLearning);

        var legacy = LearningCandidate.Evaluate("hi there", "Hi 2", "say hi: greet", "问候", "en", "en");
        Assert.Equal(("say hi", "问候", "问候"), (legacy.KeyPhrase, legacy.SemanticIntent, legacy.Scenario));
        Assert.Equal(0.65, legacy.LearningValue, 6);
        Assert.Equal(CandidateState.Collected, legacy.State);
        Assert.False(legacy.IsWorthLearning);
    }

    [Fact]
    public void ReviewRecallAndUsage_ScheduleAndRaiseMastery()
    {
        var item = Item();
        Assert.True(item.IsRecallDue(Now));

        item.RecordReview(Now, ReviewRating.Familiar);
        Assert.Equal(0.55 * 0.25, item.Mastery, 6);
        Assert.Equal(Now.AddDays(3), item.NextExposureAt);
        Assert.False(item.IsExposureDue(Now.AddDays(2)));

        item.RecordRecall(RecallAssessment.Natural, Now);
        Assert.Equal((1, 1), (item.RecallAttempts, item.SuccessfulRecalls));
        Assert.Equal(0.55 * 0.25 + 0.5, item.Mastery, 6);
        Assert.Equal(Now.AddDays(7), item.NextRecallAt);

        item.RecordRecall(false, Now);
        Assert.Equal((2, 1), (item.RecallAttempts, item.SuccessfulRecalls));
        Assert.Equal(Now.AddDays(1), item.NextRecallAt);

        Assert.True(item.RecordUsage(Now));
        Assert.False(item.RecordUsage(Now.AddMinutes(59)));
        Assert.True(item.RecordUsage(Now.AddHours(1)));
        Assert.True(item.RecordUsage(Now.AddHours(2)));
        Assert.Equal(0.55 * 0.25 + 0.25 + 0.25, item.Mastery, 6);
        Assert.Equal(Now.AddHours(2).AddDays(7), item.NextRecallAt);
    }

    [Fact]
    public void Matches_ComparesIntentOrKeyPhraseWithinTheTargetLanguage()
    {
        var item = Item();
        Assert.True(item.Matches(new LearningCandidate { SemanticIntent = "结束 工作！", TargetLanguage = "en" }));
        Assert.True(item.Matches(new LearningCandidate { KeyPhrase = "Call it a day." }));
        Assert.False(item.Matches(new LearningCandidate { KeyPhrase = "call it a day", TargetLanguage = "ja" }));
        Assert.False(item.Matches(new LearningCandidate { KeyPhrase = "wrap up" }));
    }

    [Theory]
    [InlineData("let's call it a day", RecallAssessment.Natural)]
    [InlineData("Maybe we should call it a day soon", RecallAssessment.KeyPhraseUsed)]
    [InlineData("We should stop now", RecallAssessment.Different)]
    [InlineData("stop", RecallAssessment.NeedsWork)]
    [InlineData(" ... ", RecallAssessment.NeedsWork)]
    public void RecallEvaluator_AssessesTheAnswer(string answer, RecallAssessment expected)
    {
        Assert.Equal(expected, RecallEvaluator.Assess(answer, Item()));
        Assert.Equal(expected is RecallAssessment.Natural or RecallAssessment.KeyPhraseUsed, RecallEvaluator.IsSuccessful(answer, Item()));
    }
}

using Xunit;

namespace TypeEcho.Windows.Tests;

public class LanguageTests
{
    [Theory]
    [InlineData("今日はいい天気ですね", "ja")]
    [InlineData("오늘 날씨가 좋네요", "ko")]
    [InlineData("今天就到这里吧", "zh-Hans")]
    [InlineData("Сегодня хорошая погода", "ru")]
    [InlineData("I think that we should go to the park", "en")]
    [InlineData("Hola, gracias por todo y hasta luego", "es")]
    [InlineData("Xyzzy plugh frobnicate", null)]
    [InlineData("ok", null)]
    public void Detect_RecognisesScriptsAndStopWords(string text, string? language) =>
        Assert.Equal(language, LanguageDetector.Detect(text).Language);

    [Fact]
    public void ProcessingDecision_SkipsOnlySameLanguageUnderSkip()
    {
        Assert.False(LanguageDetector.ProcessingDecision("I think that we should go", "auto", "en", "skip").ShouldProcess);
        Assert.True(LanguageDetector.ProcessingDecision("I think that we should go", "auto", "en", "polish").ShouldProcess);

        var chinese = LanguageDetector.ProcessingDecision("今天就到这里吧", "auto", "en", "skip");
        Assert.Equal((true, "zh-Hans"), (chinese.ShouldProcess, chinese.SourceLanguage));
        Assert.Equal("ja", LanguageDetector.ProcessingDecision("I think so", "ja-JP", "en", "skip").SourceLanguage);
        Assert.Equal("unknown", LanguageDetector.ProcessingDecision("Xyzzy plugh", "auto", "en", "skip").SourceLanguage);
        Assert.False(LanguageDetector.ProcessingDecision("123 !", "auto", "en", "polish").ShouldProcess);
    }

    [Fact]
    public void ExplanationLanguage_FollowsThePolicy()
    {
        Assert.Equal("zh-Hans", TranslationContext.Make("zh", "en", "source", "ko", "es").ExplanationLanguage);
        Assert.Equal("es", TranslationContext.Make("unknown", "en", "source", "ko", "es").ExplanationLanguage);
        Assert.Equal("ja", TranslationContext.Make("zh", "ja", "target", "ko", "es").ExplanationLanguage);
        Assert.Equal("ko", TranslationContext.Make("zh", "en", "manual", "ko", "es").ExplanationLanguage);
        Assert.Equal("es", TranslationContext.Make("zh", "en", "manual", "tlh", "es").ExplanationLanguage);
        Assert.Equal("es", TranslationContext.Make("zh", "en", "bogus", "ko", "es").ExplanationLanguage);
        Assert.Equal("en", TranslationContext.Make("zh", "xx", "system", "ko", "es").TargetLanguage);
        Assert.False(ExplanationLanguagePolicyParser.IsValid("bogus"));
    }

    [Theory]
    [InlineData("  hello world  ", "hello world")]
    [InlineData("", null)]
    [InlineData("   ", null)]
    [InlineData("www.example.com", null)]
    [InlineData("xn--fiqs8s.cn.", null)]
    [InlineData("see example.com today", "see example.com today")]
    [InlineData("jin'tian今天  天气 hao'de", "今天 天气")]
    [InlineData("don't worry", "don't worry")]
    public void Prepare_CleansInput(string input, string? expected) =>
        Assert.Equal(expected, InputTextPreprocessor.Prepare(input));
}

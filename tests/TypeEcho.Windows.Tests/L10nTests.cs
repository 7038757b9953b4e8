using System.Reflection;
using System.Text.Json;
using Xunit;

namespace TypeEcho.Windows.Tests;

public class L10nTests
{
    [Theory]
    [InlineData("en", "Quit TypeEcho")]
    [InlineData("ja", "TypeEcho を終了")]
    [InlineData("ko", "TypeEcho 종료")]
    [InlineData("es", "Salir de TypeEcho")]
    [InlineData("zh-Hans", "退出 TypeEcho")]
    public void SetUiLanguage_TranslatesAtOnce(string language, string expected)
    {
        L10n.SetUiLanguage(language);
        try
        {
            Assert.Equal(expected, L10n.T("退出 TypeEcho"));
            Assert.Contains("3", L10n.F("获取到 {0} 个模型", 3));
        }
        finally { L10n.SetUiLanguage("en"); }
    }

    [Fact]
    public void T_FallsBackToEnglishThenToTheKey()
    {
        var current = typeof(L10n).GetProperty(nameof(L10n.CurrentLanguage))!;
        current.SetValue(null, "de"); // a language without a table
        try
        {
            Assert.Equal("Quit TypeEcho", L10n.T("退出 TypeEcho"));
            Assert.Equal("没有这个键", L10n.T("没有这个键"));
        }
        finally { L10n.SetUiLanguage("en"); }
        Assert.Equal("en", L10n.LanguageFor(new[] { "de-DE" }));
        Assert.Equal("zh-Hans", L10n.LanguageFor(new[] { "fr_CA", "zh_TW" }));
    }

    [Fact]
    public void EveryTableHasTheSameKeys()
    {
        string[] Keys(string language)
        {
            using var stream = typeof(L10n).Assembly.GetManifestResourceStream($"TypeEcho.Windows.UI.Strings.{language}.json")!;
            using var document = JsonDocument.Parse(stream);
            return document.RootElement.EnumerateObject().Select(p => p.Name).Order().ToArray();
        }
        foreach (var language in new[] { "ja", "ko", "es" }) Assert.Equal(Keys("en"), Keys(language));
    }
}

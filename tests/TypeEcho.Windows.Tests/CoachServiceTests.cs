using Xunit;

namespace TypeEcho.Windows.Tests;

public class CoachServiceTests
{
    private static readonly Config Config = Config.Shared;

    private static CoachService ServiceFor(LoopbackServer server, string key = "test-key")
    {
        Config.ApiBase = server.BaseUrl;
        Config.ApiKey = key;
        Config.TargetLanguage = "en";
        Config.TranslationMode = "natural";
        return new CoachService(Config);
    }

    [Fact]
    public async Task CoachAsync_ReturnsTheExpressionWithWordNotes()
    {
        const string content = """
            {"source_language":"zh-Hans","target_language":"en","translation":"Let's call it a day.",
             "grammar":"call it a day = stop working","example":"We called it a day.",
             "word_notes":[{"word":"Let's","pronunciation":"lɛts","translation":"让我们","pos":"动","role":"谓语"},{"word":"","translation":"skipped"},
                           {"word":"call","pronunciation":"kɔːl","translation":"称","pos":"动","role":"谓语"}],
             "topic":"工作","semantic_intent":"结束工作","key_phrase":"call it a day","scenario":"下班时"}
            """;
        using var server = new LoopbackServer(200, TestSupport.ChatReply("Sure: " + content));
        var result = await ServiceFor(server).CoachAsync("今天就到这里吧", "zh-Hans");

        Assert.True(result.IsSuccess);
        Assert.Equal("Let's call it a day.", result.Natural);
        Assert.Equal("We called it a day.", result.Simple);
        Assert.Equal("call it a day", result.KeyPhrase);
        Assert.Equal(("zh-Hans", "en", "natural"), (result.SourceLanguage, result.TargetLanguage, result.Mode));
        Assert.Equal(new[] { "Let's", "call" }, result.WordNotes.Select(n => n.Word));
        Assert.Equal(("kɔːl", "称", "动", "谓语"), (result.WordNotes[1].Pronunciation, result.WordNotes[1].Translation, result.WordNotes[1].Pos, result.WordNotes[1].Role));

        var request = Assert.Single(server.Requests);
        Assert.Equal("/v1/chat/completions", request.Path);
        Assert.Equal("Bearer test-key", request.Authorization);
        using var body = System.Text.Json.JsonDocument.Parse(request.Body);
        Assert.Equal("今天就到这里吧", body.RootElement.GetProperty("messages")[1].GetProperty("content").GetString());
    }

    [Fact]
    public async Task CoachAsync_PolishesSameLanguageInput()
    {
        using var server = new LoopbackServer(200, TestSupport.ChatReply("""{"translation":"I'd like to go there."}"""));
        var result = await ServiceFor(server).CoachAsync("I want go there", "en");

        Assert.True(result.IsSuccess);
        Assert.Equal("polish", result.Mode);
        Assert.Contains("Polish the text in the same language", server.Requests[0].Body);
    }

    [Fact]
    public async Task CoachAsync_ReportsFailuresWithTheirHints()
    {
        using (var unauthorized = new LoopbackServer(401, "{}"))
        {
            var result = await ServiceFor(unauthorized).CoachAsync("你好世界", "zh-Hans");
            Assert.False(result.IsSuccess);
            Assert.Equal(L10n.T("API Key 无效，请在设置中检查"), result.Tip);
        }
        using (var failing = new LoopbackServer(500, """{"error":{"message":"model not found"}}"""))
        {
            var result = await ServiceFor(failing).CoachAsync("你好世界", "zh-Hans");
            Assert.False(result.IsSuccess);
            Assert.Equal(L10n.T("翻译失败，请检查网络或 API 配置"), result.Natural);
            Assert.Equal("HTTP 500：model not found", result.Tip);
        }
        using (var failing = new LoopbackServer(502, "<html>bad gateway</html>"))
        {
            var result = await ServiceFor(failing).CoachAsync("你好世界", "zh-Hans");
            Assert.Equal("HTTP 502（检查模型名/API 地址/API Key）", result.Tip);
        }
        using (var malformed = new LoopbackServer(200, TestSupport.ChatReply("I cannot answer in JSON.")))
        {
            var result = await ServiceFor(malformed).CoachAsync("你好世界", "zh-Hans");
            Assert.False(result.IsSuccess);
            Assert.Equal(L10n.T("模型返回格式异常，请重试"), result.Natural);
        }
        using (var broken = new LoopbackServer(200, "not json"))
        {
            var result = await ServiceFor(broken).CoachAsync("你好世界", "zh-Hans");
            Assert.False(result.IsSuccess);
            Assert.Equal(L10n.T("网络请求失败，请检查连接或 API 地址"), result.Tip);
        }
    }

    [Fact]
    public async Task CoachAsync_RefusesAnUnusableAddressOrAMissingOpenAiKey()
    {
        var service = new CoachService(Config);
        Config.ApiBase = "not an address";
        Assert.Equal(L10n.T("API 地址格式不正确"), (await service.CoachAsync("你好世界", "zh-Hans")).Natural);
        Assert.Equal(L10n.T("API 地址格式不正确"), (await service.RephraseAsync("Hello there")).Natural);

        Config.ApiBase = "https://api.openai.com/v1";
        Config.ApiKey = "";
        var result = await service.CoachAsync("你好世界", "zh-Hans");
        Assert.False(result.IsSuccess);
        Assert.Equal(L10n.T("尚未配置 API Key"), result.Natural);
    }

    [Fact]
    public async Task FailedCallsAreLoggedToApiLog()
    {
        using var server = new LoopbackServer(503, "service unavailable");
        await ServiceFor(server).CoachAsync("记录这次失败", "zh-Hans");

        var log = File.ReadAllText(Path.Combine(Config.SupportDir, "api.log"));
        Assert.Contains($"URL: {server.BaseUrl}/chat/completions", log);
        Assert.Contains("Response status: 503", log);
        Assert.Contains("Response body: service unavailable", log);
    }

    [Fact]
    public async Task RephraseAsync_ReturnsADifferentExpression()
    {
        using var server = new LoopbackServer(200, TestSupport.ChatReply("""{"translation":"Let's wrap it up.","alternative":"","tip":"wrap up = finish"}"""));
        var result = await ServiceFor(server).RephraseAsync("Let's call it a day.", "en");

        Assert.True(result.IsSuccess);
        Assert.Equal(("Let's wrap it up.", "wrap up = finish", "polish"), (result.Natural, result.Tip, result.Mode));
        Assert.Contains("DIFFERENT natural expression", server.Requests[0].Body);
    }

    [Fact]
    public async Task FetchModelsAsync_ListsTheServersModels()
    {
        using var server = new LoopbackServer(200, """{"data":[{"id":"model-a"},{"id":"model-b"},{"object":"no id"}]}""");
        var service = ServiceFor(server);
        Config.ApiBase = server.BaseUrl + "/chat/completions";
        var (ids, status) = await service.FetchModelsAsync();

        Assert.Equal(new[] { "model-a", "model-b" }, ids);
        Assert.Equal(L10n.F("获取到 {0} 个模型", 2), status);
        Assert.Equal("/v1/models", server.Requests[0].Path);

        using var failing = new LoopbackServer(404, "");
        Config.ApiBase = failing.BaseUrl;
        var (none, failure) = await service.FetchModelsAsync();
        Assert.Empty(none);
        Assert.Equal(L10n.F("获取失败：{0}", "HTTP 404"), failure);
    }

    [Fact]
    public void Parse_FallsBackToFieldsAndDropsUnusableParts()
    {
        var partial = CoachService.Parse("""{"natural": "Good \"luck\"!", "tip": "x", oops""", "祝你好运");
        Assert.True(partial.IsSuccess);
        Assert.Equal("Good \"luck\"!", partial.Natural);

        var trimmed = CoachService.Parse("""{"translation":"See you soon","key_phrase":"not in it","topic":"a topic far too long"}""", "再见");
        Assert.Equal(("", ""), (trimmed.KeyPhrase, trimmed.Topic));

        Assert.False(CoachService.Parse("""{"translation":"   "}""", "空").IsSuccess);
    }
}

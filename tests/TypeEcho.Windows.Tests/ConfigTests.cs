using System.Text.Json;
using Xunit;

namespace TypeEcho.Windows.Tests;

public class ConfigTests
{
    public ConfigTests() => Config.Shared.Flush(); // no pending save of the shared instance may overwrite the file

    private static Config Load(string? json)
    {
        if (json == null) File.Delete(Config.ConfigPath);
        else File.WriteAllText(Config.ConfigPath, json);
        return (Config)Activator.CreateInstance(typeof(Config), nonPublic: true)!;
    }

    [Fact]
    public void Load_MigratesLegacySettingsAndMovesTheApiKeyOut()
    {
        var config = Load("""
            {"api_base":"https://typeecho-proxy.legacy.example/v1","api_key":"sk-legacy","model":"gpt-4o",
             "explanation_language":"ja","target_language":"xx","translation_mode":"fancy","same_language_action":"polish",
             "overlay_width":800,"compat_apps":{"Slack":"off"}}
            """);

        Assert.Equal(Config.BuiltinApiBase, config.ApiBase);
        Assert.Equal(Config.BuiltinModel, config.Model);
        Assert.Equal("sk-legacy", config.ApiKey);
        Assert.Equal(("manual", "ja"), (config.ExplanationLanguagePolicy, config.ExplanationLanguage));
        Assert.Equal(("en", "natural", "polish"), (config.TargetLanguage, config.TranslationMode, config.SameLanguageAction));
        Assert.Equal(800, config.OverlayWidth);
        Assert.Equal("off", config.CompatApps["Slack"]);
        var saved = File.ReadAllText(Config.ConfigPath);
        Assert.DoesNotContain("api_key", saved);
        Assert.DoesNotContain("sk-legacy", saved);
    }

    [Fact]
    public void Load_KeepsAChosenModelAndPolicyOfAnotherApi()
    {
        var config = Load("""{"api_base":"https://llm.internal.example/v1","model":"gpt-4o","explanation_language_policy":"target","explanation_language":"ko","target_language":"JA"}""");

        Assert.Equal(("gpt-4o", "target", "ko", "ja"), (config.Model, config.ExplanationLanguagePolicy, config.ExplanationLanguage, config.TargetLanguage));
    }

    [Fact]
    public void SavedSettingsRoundTripWithoutTheKey()
    {
        var config = Load("[ not an object ]");
        Assert.Equal(("auto", "en", "system", 650.0), (config.SourceLanguage, config.TargetLanguage, config.UiLanguage, config.OverlayWidth));

        config.TargetLanguage = "ja";
        config.IdleTriggerSeconds = 3;
        config.OverlayFrame = "10,20,650,120";
        config.ApiKey = "sk-secret";
        config.Flush();

        var saved = File.ReadAllText(Config.ConfigPath);
        Assert.DoesNotContain("sk-secret", saved);
        Assert.Equal("ja", JsonDocument.Parse(saved).RootElement.GetProperty("target_language").GetString());
        var reloaded = Load(saved);
        Assert.Equal(("ja", 3, "10,20,650,120"), (reloaded.TargetLanguage, reloaded.IdleTriggerSeconds, reloaded.OverlayFrame));
    }
}

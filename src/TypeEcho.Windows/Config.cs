using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace TypeEcho.Windows;

public sealed class Config
{
    public const string BuiltinApiBase = "https://te.service.example/v1";
    public const string BuiltinModel = "Qwen/Qwen3-8B";
    public static readonly string[] BuiltinModels = { BuiltinModel, "THUDM/GLM-4-9B-0414" };
    private static readonly Lazy<Config> SharedInstance = new(() => new Config());
    public static Config Shared => SharedInstance.Value;
    public static string SupportDir { get; } = CreateSupportDir();
    public static string ConfigPath => Path.Combine(SupportDir, "config.json");

    private static string CreateSupportDir()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EnglishEcho");
        Directory.CreateDirectory(dir);
        return dir;
    }

    private string _apiBase = "", _apiKey = "", _model = "", _deviceId = "";
    private string _sourceLanguage = "", _targetLanguage = "", _sameLanguageAction = "", _translationMode = "";
    private string _explanationLanguagePolicy = "", _explanationLanguage = "", _learningLanguage = "", _uiLanguage = "";
    private bool _usageDetectionEnabled;
    private int _autoHideSeconds;
    private bool _triggerOnEnter;
    private int _idleTriggerSeconds;
    private int _idleMinChars;
    private string _voiceId = "";
    private bool _showInMenuBar;
    private bool _overlayEnabled;
    private string _speechMode = "", _speechEngine = "";
    private int _menuBarMaxChars;
    private bool _menuBarScroll;
    private double _overlayOpacity;
    private double _overlayTextOpacity;
    private string _overlayTextTheme = "";
    private double _overlayWidth;
    private string _overlayFrame = "";
    private Dictionary<string, string> _compatApps = new();

    public string ApiBase { get => _apiBase; set { _apiBase = value; ScheduleSave(); } }
    public string ApiKey { get => _apiKey; set { _apiKey = value; ScheduleCredentialSave(); ScheduleSave(); } }
    public string Model { get => _model; set { _model = value; ScheduleSave(); } }
    public string DeviceId { get => _deviceId; set { _deviceId = value; ScheduleSave(); } }
    public string SourceLanguage { get => _sourceLanguage; set { _sourceLanguage = value; ScheduleSave(); } }
    public string TargetLanguage { get => _targetLanguage; set { _targetLanguage = value; ScheduleSave(); } }
    public string SameLanguageAction { get => _sameLanguageAction; set { _sameLanguageAction = value; ScheduleSave(); } }
    public string TranslationMode { get => _translationMode; set { _translationMode = value; ScheduleSave(); } }
    public string ExplanationLanguagePolicy { get => _explanationLanguagePolicy; set { _explanationLanguagePolicy = value; ScheduleSave(); } }
    public string ExplanationLanguage { get => _explanationLanguage; set { _explanationLanguage = value; ScheduleSave(); } }
    public string LearningLanguage { get => _learningLanguage; set { _learningLanguage = value; ScheduleSave(); } }
    public string UiLanguage { get => _uiLanguage; set { _uiLanguage = value; ScheduleSave(); } }
    public bool UsageDetectionEnabled { get => _usageDetectionEnabled; set { _usageDetectionEnabled = value; ScheduleSave(); } }
    public int AutoHideSeconds { get => _autoHideSeconds; set { _autoHideSeconds = value; ScheduleSave(); } }
    public bool TriggerOnEnter { get => _triggerOnEnter; set { _triggerOnEnter = value; ScheduleSave(); } }
    public int IdleTriggerSeconds { get => _idleTriggerSeconds; set { _idleTriggerSeconds = value; ScheduleSave(); } }
    public int IdleMinChars { get => _idleMinChars; set { _idleMinChars = value; ScheduleSave(); } }
    public string VoiceId { get => _voiceId; set { _voiceId = value; ScheduleSave(); } }
    public bool ShowInMenuBar { get => _showInMenuBar; set { _showInMenuBar = value; ScheduleSave(); } }
    public bool OverlayEnabled { get => _overlayEnabled; set { _overlayEnabled = value; ScheduleSave(); } }
    public string SpeechMode { get => _speechMode; set { _speechMode = value; ScheduleSave(); } }
    public string SpeechEngine { get => _speechEngine; set { _speechEngine = value; ScheduleSave(); } }
    public int MenuBarMaxChars { get => _menuBarMaxChars; set { _menuBarMaxChars = value; ScheduleSave(); } }
    public bool MenuBarScroll { get => _menuBarScroll; set { _menuBarScroll = value; ScheduleSave(); } }
    public double OverlayOpacity { get => _overlayOpacity; set { _overlayOpacity = value; ScheduleSave(); } }
    public double OverlayTextOpacity { get => _overlayTextOpacity; set { _overlayTextOpacity = value; ScheduleSave(); } }
    public string OverlayTextTheme { get => _overlayTextTheme; set { _overlayTextTheme = value; ScheduleSave(); } }
    public double OverlayWidth { get => _overlayWidth; set { _overlayWidth = value; ScheduleSave(); } }
    public string OverlayFrame { get => _overlayFrame; set { _overlayFrame = value; ScheduleSave(); } }
    public Dictionary<string, string> CompatApps { get => _compatApps; set { _compatApps = value; ScheduleSave(); } }

    private readonly object _gate = new();
    private System.Threading.Timer? _saveTimer;
    private System.Threading.Timer? _credentialTimer;

    private Config()
    {
        _apiBase = BuiltinApiBase;
        _apiKey = ApiKeyStore.Read();
        _model = BuiltinModel;
        _deviceId = Guid.NewGuid().ToString();
        _sourceLanguage = "auto"; _targetLanguage = "en";
        _sameLanguageAction = "skip"; _translationMode = "natural";
        _explanationLanguagePolicy = "system";
        _explanationLanguage = "en"; _learningLanguage = "en";
        _uiLanguage = "system";
        _usageDetectionEnabled = true; _autoHideSeconds = 10; _triggerOnEnter = true;
        _idleTriggerSeconds = 0; _idleMinChars = 4; _voiceId = ""; _showInMenuBar = true;
        _overlayEnabled = true;
        _speechMode = "auto"; _speechEngine = "system";
        _menuBarMaxChars = 60; _menuBarScroll = true;
        _overlayOpacity = 0.90; _overlayTextOpacity = 0.90; _overlayTextTheme = "mint";
        _overlayWidth = 650; _overlayFrame = "";
        _compatApps = new Dictionary<string, string> { ["WeChat"] = "auto" };
        Load();
    }

    private void ScheduleSave()
    {
        lock (_gate)
        {
            _saveTimer?.Dispose();
            _saveTimer = new System.Threading.Timer(_ => SaveNow(), null, 400, Timeout.Infinite);
        }
    }

    private void ScheduleCredentialSave()
    {
        lock (_gate)
        {
            _credentialTimer?.Dispose();
            _credentialTimer = new System.Threading.Timer(_ => ApiKeyStore.Write(ApiKey), null, 400, Timeout.Infinite);
        }
    }

    public void Flush()
    {
        lock (_gate)
        {
            _saveTimer?.Dispose();
            _saveTimer = null;
            _credentialTimer?.Dispose();
            _credentialTimer = null;
        }
        ApiKeyStore.Write(ApiKey);
        SaveNow();
    }

    private void Load()
    {
        string text;
        try { text = File.ReadAllText(ConfigPath); }
        catch { SaveNow(); return; }

        JsonDocument doc;
        try { doc = JsonDocument.Parse(text); }
        catch { SaveNow(); return; }

        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) { SaveNow(); return; }

            static string? Str(JsonElement el, string key)
                => el.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            static bool? Bool(JsonElement el, string key)
                => el.TryGetProperty(key, out var v) && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) ? v.GetBoolean() : null;
            static int? Int(JsonElement el, string key)
                => el.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : null;
            static double? Dbl(JsonElement el, string key)
                => el.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var n) ? n : null;

            if (Str(root, "api_base") is { } apiBase) _apiBase = apiBase;
            var legacyApiBase = _apiBase.Equals("https://typeecho-proxy.legacy.example/v1", StringComparison.OrdinalIgnoreCase);
            if (legacyApiBase)
            {
                _apiBase = BuiltinApiBase;
            }
            if (_apiKey.Length == 0 && Str(root, "api_key") is { Length: > 0 } apiKey)
            {
                _apiKey = apiKey;
                ApiKeyStore.Write(apiKey);
            }
            if (Str(root, "model") is { } model) _model = model;
            if (Str(root, "device_id") is { Length: > 0 } deviceId) _deviceId = deviceId;
            if (Str(root, "source_language") is { } src) _sourceLanguage = src;
            if (Str(root, "target_language") is { } tgt && LanguageOption.Option(tgt) is not null) _targetLanguage = LanguageOption.Normalized(tgt);
            if (Str(root, "same_language_action") is { } sla && (sla == "skip" || sla == "polish")) _sameLanguageAction = sla;
            if (Str(root, "translation_mode") is { } tm && (tm == "natural" || tm == "literal" || tm == "learning")) _translationMode = tm;
            if (Str(root, "explanation_language_policy") is { } epp && ExplanationLanguagePolicyParser.IsValid(epp))
            {
                _explanationLanguagePolicy = epp;
            }
            else if (root.TryGetProperty("explanation_language", out _))
            {
                _explanationLanguagePolicy = "manual";
            }
            if (Str(root, "explanation_language") is { } expl && LanguageOption.Option(expl) is not null) _explanationLanguage = LanguageOption.Normalized(expl);
            if (Str(root, "learning_language") is { } learn && LanguageOption.Option(learn) is not null) _learningLanguage = LanguageOption.Normalized(learn);
            if (Str(root, "ui_language") is { } ui) _uiLanguage = ui;
            if (Bool(root, "usage_detection_enabled") is { } usage) _usageDetectionEnabled = usage;
            if (Int(root, "auto_hide_seconds") is { } ah) _autoHideSeconds = ah;
            if (Bool(root, "trigger_on_enter") is { } te) _triggerOnEnter = te;
            if (Int(root, "idle_trigger_seconds") is { } ihs) _idleTriggerSeconds = ihs;
            if (Int(root, "idle_min_chars") is { } ihc) _idleMinChars = ihc;
            if (Str(root, "voice_id") is { } vid) _voiceId = vid;
            if (Bool(root, "show_in_menubar") is { } smb) _showInMenuBar = smb;
            if (Bool(root, "overlay_enabled") is { } oen) _overlayEnabled = oen;
            if (Str(root, "speech_mode") is { } sm) _speechMode = sm;
            if (Str(root, "speech_engine") is { } se) _speechEngine = se;
            if (Int(root, "menu_bar_max_chars") is { } mbm) _menuBarMaxChars = mbm;
            if (Bool(root, "menu_bar_scroll") is { } mbs) _menuBarScroll = mbs;
            if (Dbl(root, "overlay_opacity") is { } oop) _overlayOpacity = oop;
            if (Dbl(root, "overlay_text_opacity") is { } otp) _overlayTextOpacity = otp;
            if (Str(root, "overlay_text_theme") is { } ott) _overlayTextTheme = ott;
            if (Dbl(root, "overlay_width") is { } ow) _overlayWidth = ow;
            if (Str(root, "overlay_frame") is { } of) _overlayFrame = of;
            if (root.TryGetProperty("compat_apps", out var ca) && ca.ValueKind == JsonValueKind.Object)
            {
                var d = new Dictionary<string, string>();
                foreach (var p in ca.EnumerateObject())
                    if (p.Value.ValueKind == JsonValueKind.String) d[p.Name] = p.Value.GetString()!;
                _compatApps = d;
            }
            if (legacyApiBase || root.TryGetProperty("api_key", out _)) SaveNow();

            if (_apiBase.TrimEnd('/').Equals(BuiltinApiBase, StringComparison.OrdinalIgnoreCase) &&
                Array.IndexOf(BuiltinModels, _model) < 0)
            {
                _model = BuiltinModel; SaveNow();
            }
        }
    }

    private void SaveNow()
    {
        var dict = new Dictionary<string, object?>
        {
            ["api_base"] = ApiBase,
            ["model"] = Model,
            ["device_id"] = DeviceId,
            ["source_language"] = SourceLanguage,
            ["target_language"] = TargetLanguage,
            ["same_language_action"] = SameLanguageAction,
            ["translation_mode"] = TranslationMode,
            ["explanation_language_policy"] = ExplanationLanguagePolicy,
            ["explanation_language"] = ExplanationLanguage,
            ["learning_language"] = LearningLanguage,
            ["ui_language"] = UiLanguage,
            ["usage_detection_enabled"] = UsageDetectionEnabled,
            ["auto_hide_seconds"] = AutoHideSeconds,
            ["trigger_on_enter"] = TriggerOnEnter,
            ["idle_trigger_seconds"] = IdleTriggerSeconds,
            ["idle_min_chars"] = IdleMinChars,
            ["voice_id"] = VoiceId,
            ["show_in_menubar"] = ShowInMenuBar,
            ["overlay_enabled"] = OverlayEnabled,
            ["speech_mode"] = SpeechMode,
            ["speech_engine"] = SpeechEngine,
            ["menu_bar_max_chars"] = MenuBarMaxChars,
            ["menu_bar_scroll"] = MenuBarScroll,
            ["overlay_opacity"] = OverlayOpacity,
            ["overlay_text_opacity"] = OverlayTextOpacity,
            ["overlay_text_theme"] = OverlayTextTheme,
            ["overlay_width"] = OverlayWidth,
            ["overlay_frame"] = OverlayFrame,
            ["compat_apps"] = CompatApps,
            ["_comment"] = "建议在菜单栏 TypeEcho → 设置 中修改，改动即时生效。支持任何 OpenAI 兼容接口。"
        };
        lock (_gate)
        {
            try
            {
                var json = JsonSerializer.Serialize(dict, new JsonSerializerOptions { WriteIndented = true });
                AtomicFile.WriteText(ConfigPath, json);
            }
            catch { }
        }
    }
}

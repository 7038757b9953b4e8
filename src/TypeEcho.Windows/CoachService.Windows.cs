/*
 * Sends text to an OpenAI-style chat-completions endpoint and turns the model's reply into a
 * CoachResult. CoachAsync and RephraseAsync build a language context from Config, check the
 * endpoint URL, serialize a system prompt plus the user text, and hand off to PerformAsync.
 * PerformAsync posts the request, retries on 429, maps HTTP failures to hints and extracts
 * choices[0].message.content. Parse then recovers a JSON object from that content, falling back to
 * regex extraction, and Validate sanitizes and length-limits every field. FetchModelsAsync
 * separately lists model ids from the sibling /models endpoint, and all requests share one static
 * HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace TypeEcho.Windows;

public sealed class CoachService
{
    private readonly Config _config;
    /// <summary>
    /// Its 75-second timeout surfaces as TaskCanceledException, which PerformAsync reports as a
    /// network failure.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(75) };

    public CoachService(Config config)
    {
        _config = config;
    }

    /// <summary>
    /// Mode picks the strategy sentence, and any unrecognized mode falls to the native-speaker
    /// default. The source name becomes a generic phrase when detection returned "unknown". The
    /// JSON keys demanded here are the ones Parse reads first, so renaming a key needs the same
    /// change in Parse.
    /// </summary>
    private static string BuildPrompt(TranslationContext context, string mode)
    {
        var sourceName = context.SourceLanguage == "unknown" ? "the detected source language" : LanguageOption.Name(context.SourceLanguage);
        var targetName = LanguageOption.Name(context.TargetLanguage);
        var explanationName = LanguageOption.Name(context.ExplanationLanguage);
        var strategy = mode switch
        {
            "literal" => "Make the single translation structurally close to the source while remaining grammatical.",
            "learning" => "Make the single translation natural, idiomatic and reusable.",
            "polish" => "Polish the text in the same language without changing its meaning. Explain every meaningful improvement.",
            _ => "Give the single best expression a native speaker would naturally use.",
        };
        // The $$ raw literal makes single braces literal JSON text and double braces
        // interpolation, so the schema example needs no escaping.
        return $$"""
You are a multilingual expression coach. Source: {{sourceName}}. Target: {{targetName}}.
{{strategy}}
Reply with STRICT JSON only, no markdown, exactly these keys:
{"source_language":"...","target_language":"{{context.TargetLanguage}}","translation":"...","grammar":"...","example":"...","word_notes":[{"word":"...","pronunciation":"...","translation":"...","pos":"...","role":"..."}],"topic":"...","semantic_intent":"...","key_phrase":"...","scenario":"..."}
Rules:
- translation MUST be the single best natural expression in {{targetName}}. Do not provide an alternative translation.
- Preserve meaning, tone, names, numbers and formatting.
- grammar is a focused, detailed grammar and sentence-structure explanation in {{explanationName}}.
- example is exactly ONE new example sentence in {{targetName}} using the same important structure; include its meaning in {{explanationName}} after a separator.
- word_notes MUST contain every word from translation in order. word is the exact surface word, pronunciation is IPA or a standard readable pronunciation, and translation is that word's contextual meaning in {{explanationName}}.
- word_notes pos is a short part-of-speech label in {{explanationName}} (e.g. 名/动/形/副/介/代/冠/连/助).
- word_notes role is a short sentence-component label in {{explanationName}} (e.g. 主语/谓语/宾语/状语/定语/补语/同位语/其他); adjacent words sharing a component MUST use the identical role string.
- topic is a concise conversational topic in {{explanationName}}.
- semantic_intent describes the user's underlying communicative intent, not a copy of the source text, in {{explanationName}}.
- key_phrase is one reusable phrase taken verbatim from translation; use an empty string when there is no useful reusable phrase.
- scenario is a short real-life usage context in {{explanationName}}.
- source_language and target_language use BCP-47-like codes from: zh-Hans,en,ja,ko,de,fr,es,pt,it,ru.
""";
    }

    private static string ChatCompletionsUrl(string baseUrl) =>
        baseUrl.EndsWith("/chat/completions", StringComparison.Ordinal)
            ? baseUrl
            : $"{(baseUrl.EndsWith("/", StringComparison.Ordinal) ? baseUrl[..^1] : baseUrl)}/chat/completions";

    public Task<CoachResult> CoachAsync(string text, string sourceLanguage, string? requestedTarget = null)
    {
        var apiBase = _config.ApiBase.Trim();
        var key = _config.ApiKey.Trim();
        var context = TranslationContext.Make(
            sourceLanguage,
            requestedTarget ?? _config.TargetLanguage,
            _config.ExplanationLanguagePolicy,
            _config.ExplanationLanguage);
        var targetLanguage = context.TargetLanguage;
        // Same source and target leaves nothing to translate, so the request switches to
        // same-language polishing regardless of the configured mode.
        var mode = context.SourceLanguage == targetLanguage ? "polish" : _config.TranslationMode;
        var url = ChatCompletionsUrl(apiBase);

        // A missing key is rejected up front only for the api.openai.com host. Other endpoints go
        // through without one, and PerformAsync then omits the Authorization header.
        if (apiBase.Contains("api.openai.com", StringComparison.Ordinal) && key.Length == 0)
        {
            return Task.FromResult(new CoachResult
            {
                Natural = L10n.T("尚未配置 API Key"),
                Simple = "",
                Tip = L10n.T("菜单栏 TypeEcho 图标 → 设置 → 翻译，填入 API Key"),
                IsSuccess = false,
            });
        }

        // A malformed base URL yields a failed result instead of an exception, so the caller still
        // gets a CoachResult.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return Task.FromResult(new CoachResult
            {
                Natural = L10n.T("API 地址格式不正确"),
                Simple = "",
                Tip = L10n.T("请在设置中检查 API 地址"),
                IsSuccess = false,
            });
        }

        // Anonymous object serialized into the chat-completions request shape; the low temperature
        // keeps translations stable between calls.
        var body = new
        {
            model = _config.Model,
            temperature = 0.3,
            messages = new object[]
            {
                new { role = "system", content = BuildPrompt(context, mode) },
                new { role = "user", content = text },
            },
        };
        var bodyJson = JsonSerializer.Serialize(body);
        // 2 is the number of extra attempts allowed on HTTP 429, so at most three requests are
        // sent.
        return PerformAsync(uri, key, bodyJson, 2, text, sourceLanguage, targetLanguage, mode, _config.DeviceId);
    }

    /// <summary>
    /// Asks for one alternative wording in the target language. It treats the text as a
    /// same-language request with source equal to target and mode "polish", and it has no
    /// missing-key check.
    /// </summary>
    public Task<CoachResult> RephraseAsync(string text, string? requestedTarget = null)
    {
        var apiBase = _config.ApiBase.Trim();
        var key = _config.ApiKey.Trim();
        var target = requestedTarget ?? _config.TargetLanguage;
        var context = TranslationContext.Make(target, target, _config.ExplanationLanguagePolicy, _config.ExplanationLanguage);
        var url = ChatCompletionsUrl(apiBase);

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return Task.FromResult(new CoachResult
            {
                Natural = L10n.T("API 地址格式不正确"),
                Simple = "",
                Tip = "",
                IsSuccess = false,
            });
        }

        // These reply keys differ from BuildPrompt's schema. Parse maps translation to Natural and
        // tip to Tip through its alias chains, and the empty alternative leaves Simple empty.
        var prompt = $$"""
Give ONE different natural way to express the sentence in {{LanguageOption.Name(target)}}. Reply with STRICT JSON only, no markdown: {"translation":"...","alternative":"","tip":"..."}
- translation: a DIFFERENT natural expression with the same meaning.
- tip: one useful phrase, explained in {{LanguageOption.Name(context.ExplanationLanguage)}}.
Sentence: {{text}}
""";

        // The higher temperature than CoachAsync's 0.3 pushes the model toward varied wording.
        var body = new
        {
            model = _config.Model,
            temperature = 0.7,
            messages = new object[]
            {
                new { role = "system", content = prompt },
                new { role = "user", content = text },
            },
        };
        var bodyJson = JsonSerializer.Serialize(body);
        return PerformAsync(uri, key, bodyJson, 2, text, target, target, "polish", _config.DeviceId);
    }

    /// <summary>
    /// Converts every outcome into a CoachResult. A 429 waits and recurses with one fewer retry,
    /// while 401 and other non-2xx statuses become Failure results with a hint. A 2xx body is
    /// unwrapped to the first choice's message content and handed to Parse.
    /// </summary>
    private static async Task<CoachResult> PerformAsync(
        Uri uri,
        string key,
        string bodyJson,
        int retriesLeft,
        string fallback,
        string sourceLanguage,
        string targetLanguage,
        string mode,
        string deviceId)
    {
        // A fresh message is built per attempt because HttpClient refuses to send the same
        // HttpRequestMessage twice, which is why a retry re-enters this method rather than
        // resending.
        using var request = new HttpRequestMessage(HttpMethod.Post, uri);
        if (key.Length > 0)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        }
        // Sent on every attempt, even when DeviceId is empty.
        request.Headers.TryAddWithoutValidation("X-Device-Id", deviceId);
        request.Content = new StringContent(bodyJson, System.Text.Encoding.UTF8, "application/json");

        try
        {
            using var response = await Http.SendAsync(request).ConfigureAwait(false);
            var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            var status = (int)response.StatusCode;

            // Only non-2xx exchanges are logged, including each 429 before its retry.
            if (!(status >= 200 && status <= 299))
            {
                ApiLog.LogRequestResponse(uri, bodyJson, status, bytes);
            }

            if (status == 429 && retriesLeft > 0)
            {
                // Fixed 5-second back-off. With the initial budget of 2, a persistently
                // rate-limited call waits about 10 seconds before the third 429 falls through to
                // HttpErrorHint.
                await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                return await PerformAsync(uri, key, bodyJson, retriesLeft - 1, fallback, sourceLanguage, targetLanguage, mode, deviceId)
                    .ConfigureAwait(false);
            }

            if (status == 401)
            {
                return Failure(L10n.T("API Key 无效，请在设置中检查"));
            }
            if (!(status >= 200 && status <= 299))
            {
                return Failure(HttpErrorHint(status, bytes));
            }

            // Shape mismatches throw exceptions that are caught below: a missing property raises
            // KeyNotFoundException, an empty choices array IndexOutOfRangeException, and a wrong
            // value kind InvalidOperationException. A null content becomes empty, which Parse
            // turns into a format-error result.
            using var document = JsonDocument.Parse(bytes);
            var content = document.RootElement
                .GetProperty("choices")[0]
                .GetProperty("message")
                .GetProperty("content")
                .GetString() ?? "";
            return Parse(content, fallback, sourceLanguage, targetLanguage, mode);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException or JsonException or IndexOutOfRangeException or KeyNotFoundException or InvalidOperationException)
        {
            ApiLog.LogException(uri, bodyJson, ex);
            return Failure(L10n.F("网络请求失败，请检查连接或 API 地址", ex.Message));
        }

        // Failure results keep the requested languages and mode so the caller can tell which
        // request failed. The top-level message is fixed, and the specific reason goes in Tip.
        CoachResult Failure(string hint) =>
            new CoachResult
            {
                Natural = L10n.T("翻译失败，请检查网络或 API 配置"),
                Simple = "",
                Tip = hint,
                IsSuccess = false,
                SourceLanguage = sourceLanguage,
                TargetLanguage = targetLanguage,
                Mode = mode,
            };
    }

    /// <summary>
    /// Uses the provider's error.message when the body is an error object and the message has 1 to
    /// 299 characters. An unparseable body, or a missing, non-string or longer message, yields the
    /// generic hint with the status code.
    /// </summary>
    private static string HttpErrorHint(int httpStatus, byte[] bytes)
    {
        try
        {
            using var document = JsonDocument.Parse(bytes);
            if (document.RootElement.TryGetProperty("error", out var error) &&
                error.ValueKind == JsonValueKind.Object &&
                error.TryGetProperty("message", out var message) &&
                message.ValueKind == JsonValueKind.String)
            {
                var text = message.GetString() ?? "";
                if (text.Length > 0 && text.Length < 300)
                {
                    return $"HTTP {httpStatus}：{text}";
                }
            }
        }
        catch (JsonException)
        {
        }
        return $"HTTP {httpStatus}（检查模型名/API 地址/API Key）";
    }

    /// <summary>
    /// Returns an empty list plus a localized status text instead of throwing on any handled
    /// failure.
    /// </summary>
    public async Task<(IReadOnlyList<string> Ids, string Status)> FetchModelsAsync()
    {
        var apiBase = _config.ApiBase.Trim();
        var stripped = apiBase.EndsWith("/", StringComparison.Ordinal) ? apiBase[..^1] : apiBase;
        var ending = "/chat/completions";
        if (stripped.EndsWith(ending, StringComparison.Ordinal))
        {
            stripped = stripped[..^ending.Length];
        }
        var url = stripped + "/models";
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return (Array.Empty<string>(), L10n.T("API 地址格式不正确"));
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        var key = _config.ApiKey.Trim();
        if (key.Length > 0)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        }
        if (_config.DeviceId.Length > 0)
        {
            request.Headers.TryAddWithoutValidation("X-Device-Id", _config.DeviceId);
        }

        try
        {
            // This token bounds the lookup to 10 seconds, tighter than the client's 75-second
            // timeout, and covers both the send and the body read.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            using var response = await Http.SendAsync(request, cts.Token).ConfigureAwait(false);
            var bytes = await response.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
            var status = (int)response.StatusCode;
            if (!(status >= 200 && status <= 299))
            {
                return (Array.Empty<string>(), L10n.F("获取失败：{0}", $"HTTP {status}"));
            }
            // The cap is checked after the whole body is read, so it limits parsing rather than
            // download.
            if (bytes.Length > 1_000_000)
            {
                return (Array.Empty<string>(), L10n.F("获取失败：{0}", L10n.T("返回格式无法识别")));
            }

            var ids = new List<string>();
            using var document = JsonDocument.Parse(bytes);
            var root = document.RootElement;
            // Expects a {"data":[{"id":...}]} list, and entries without a string id are skipped. A
            // root that is not an object throws InvalidOperationException, which is caught below.
            if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in data.EnumerateArray())
                {
                    if (item.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String)
                    {
                        ids.Add(id.GetString()!);
                    }
                }
            }
            var statusText = ids.Count == 0 ? L10n.T("服务器没有可用模型") : L10n.F("获取到 {0} 个模型", ids.Count);
            return (ids, statusText);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException or JsonException or InvalidOperationException)
        {
            return (Array.Empty<string>(), L10n.F("获取失败：{0}", ex.Message));
        }
    }

    /// <summary>
    /// With preserveLines, each line is trimmed, which also drops a trailing carriage return, and
    /// blank lines are removed. Otherwise every control character, tabs and newlines included,
    /// becomes a space before the ends are trimmed, so "x\ty\n" becomes "x y". Null is treated as
    /// empty.
    /// </summary>
    internal static string Sanitize(string? value, bool preserveLines = false)
    {
        var raw = value ?? "";
        if (preserveLines)
        {
            return string.Join("\n", raw.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0));
        }

        return new string(raw.Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();
    }

    /// <summary>
    /// Works in three stages: the span from the first '{' to the last '}' is parsed as JSON, then
    /// regex extraction is keyed on "natural", then on "translation". If none yields a main text,
    /// the result is a format-error failure carrying CoachResult's default languages and mode.
    /// </summary>
    public static CoachResult Parse(string content, string fallback, string expectedSource = "zh-Hans",
        string targetLanguage = "en", string mode = "natural")
    {
        // Taking the outermost braces strips markdown fences or prose around the object. If the
        // reply holds two objects, the span covers both, fails to parse and drops to the regex
        // stages.
        var start = content.IndexOf('{');
        var end = content.LastIndexOf('}');
        if (start >= 0 && end >= start)
        {
            var json = content.Substring(start, end - start + 1);
            try
            {
                using var document = JsonDocument.Parse(json);
                var root = document.RootElement;
                if (root.ValueKind == JsonValueKind.Object)
                {
                    // A missing word_notes leaves a default element of kind Undefined, which
                    // ParseWordNotes turns into an empty list.
                    root.TryGetProperty("word_notes", out var wordNotes);
                    // Each field takes the first alias present as a string, and an empty-string
                    // value counts as present and stops the chain. A model-reported source
                    // language wins over the expected one.
                    return Validate(
                        GetString(root, "translation") ?? GetString(root, "natural"),
                        GetString(root, "example") ?? GetString(root, "alternative") ?? GetString(root, "simple"),
                        GetString(root, "grammar") ?? GetString(root, "explanation") ?? GetString(root, "tip"),
                        GetString(root, "topic"),
                        GetString(root, "semantic_intent"),
                        GetString(root, "key_phrase"),
                        GetString(root, "scenario"),
                        ParseWordNotes(wordNotes),
                        GetString(root, "source_language") ?? expectedSource,
                        targetLanguage,
                        mode);
                }
            }
            catch (JsonException)
            {
            }
        }

        // The regex stages run when no parsable object was found or the root was not an object.
        // They recover only flat string fields, so word notes are empty and the expected source
        // language is used.
        var naturalFallback = ExtractField("natural", content);
        if (naturalFallback != null)
        {
            return Validate(
                naturalFallback,
                ExtractField("example", content) ?? ExtractField("simple", content),
                ExtractField("grammar", content) ?? ExtractField("explanation", content) ?? ExtractField("tip", content),
                ExtractField("topic", content),
                ExtractField("semantic_intent", content),
                ExtractField("key_phrase", content),
                ExtractField("scenario", content),
                new List<WordNote>(),
                expectedSource,
                targetLanguage,
                mode);
        }

        var translationFallback = ExtractField("translation", content);
        if (translationFallback != null)
        {
            return Validate(
                translationFallback,
                ExtractField("example", content) ?? ExtractField("alternative", content),
                ExtractField("grammar", content) ?? ExtractField("explanation", content) ?? ExtractField("tip", content),
                ExtractField("topic", content),
                ExtractField("semantic_intent", content),
                ExtractField("key_phrase", content),
                ExtractField("scenario", content),
                new List<WordNote>(),
                expectedSource,
                targetLanguage,
                mode);
        }

        return new CoachResult
        {
            Natural = L10n.T("模型返回格式异常，请重试"),
            Simple = "",
            Tip = "",
            IsSuccess = false,
        };
    }

    /// <summary>
    /// Matches "key": "value" while allowing backslash escapes inside the value, and the first
    /// match in the text wins. Only escaped quotes are unescaped and \n becomes a space; other
    /// escapes stay literal.
    /// </summary>
    private static string? ExtractField(string key, string content)
    {
        var m = Regex.Match(content, "\"" + key + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
        return m.Success ? m.Groups[1].Value.Replace("\\\"", "\"").Replace("\\n", " ") : null;
    }

    /// <summary>
    /// Returns null for a missing key or non-string value, which is what lets the ?? alias chains
    /// in Parse fall through.
    /// </summary>
    private static string? GetString(JsonElement element, string key) =>
        element.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Keeps object entries with a non-empty word and defaults their other missing or non-string
    /// fields to empty. A non-array element gives an empty list.
    /// </summary>
    private static List<WordNote> ParseWordNotes(JsonElement element)
    {
        var notes = new List<WordNote>();
        if (element.ValueKind != JsonValueKind.Array)
        {
            return notes;
        }
        foreach (var item in element.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object) continue;
            var word = GetString(item, "word");
            if (string.IsNullOrEmpty(word)) continue;
            notes.Add(new WordNote
            {
                Word = word,
                Pronunciation = GetString(item, "pronunciation") ?? "",
                Translation = GetString(item, "translation") ?? "",
                Pos = GetString(item, "pos") ?? "",
                Role = GetString(item, "role") ?? "",
            });
        }
        return notes;
    }

    /// <summary>
    /// Length limits count text elements, so an e followed by a combining accent counts as 1, not
    /// 2. Topic is dropped outright above 8. The key phrase is dropped above 80 or when the main
    /// text lacks it case-insensitively, and other fields are cut to their limits. An empty main
    /// text, or one over 1200, turns the whole result into a failure.
    /// </summary>
    private static CoachResult Validate(string? rawNatural, string? rawSimple, string? rawTip,
        string? rawTopic = null, string? rawSemanticIntent = null, string? rawKeyPhrase = null,
        string? rawScenario = null, List<WordNote>? rawWordNotes = null, string sourceLanguage = "zh-Hans",
        string targetLanguage = "en", string mode = "natural")
    {
        var natural = Sanitize(rawNatural);
        var simple = Sanitize(rawSimple);
        // Only Tip keeps line breaks, since it carries the grammar explanation, which can span
        // lines.
        var tip = Sanitize(rawTip, preserveLines: true);
        // Topic is trimmed but not sanitized, so control characters inside it remain.
        var topic = (rawTopic ?? "").Trim();
        var semanticIntent = Sanitize(rawSemanticIntent);
        var keyPhrase = Sanitize(rawKeyPhrase);
        var scenario = Sanitize(rawScenario);

        if (TextLength(topic) > 8) topic = "";
        if (TextLength(semanticIntent) > 80) semanticIntent = TextPrefix(semanticIntent, 80);
        // An empty key phrase passes the Contains check, so "no phrase" simply stays empty.
        if (TextLength(keyPhrase) > 80 || !natural.Contains(keyPhrase, StringComparison.OrdinalIgnoreCase)) keyPhrase = "";
        if (TextLength(scenario) > 60) scenario = TextPrefix(scenario, 60);
        if (TextLength(simple) > 1200) simple = TextPrefix(simple, 1200);
        if (TextLength(tip) > 3000) tip = TextPrefix(tip, 3000);

        if (natural.Length == 0 || TextLength(natural) > 1200)
        {
            return new CoachResult
            {
                Natural = L10n.T("模型返回异常，请重试"),
                Simple = "",
                Tip = "",
                IsSuccess = false,
            };
        }

        // Take(200) runs before empty words are filtered, so fewer than 200 notes can remain even
        // when more were sent.
        var wordNotes = (rawWordNotes ?? new List<WordNote>())
            .Take(200)
            .Select(note => new { note, word = Sanitize(note.Word) })
            .Where(x => x.word.Length > 0)
            .Select(x => new WordNote
            {
                Word = TextPrefix(x.word, 80),
                Pronunciation = TextPrefix(Sanitize(x.note.Pronunciation), 120),
                Translation = TextPrefix(Sanitize(x.note.Translation), 200),
                Pos = TextPrefix(Sanitize(x.note.Pos), 12),
                Role = TextPrefix(Sanitize(x.note.Role), 8),
            })
            .ToList();

        // Only the source language is normalized; the target is passed through as given.
        return new CoachResult
        {
            Natural = natural,
            Simple = simple,
            Tip = tip,
            Topic = topic,
            SemanticIntent = semanticIntent,
            KeyPhrase = keyPhrase,
            Scenario = scenario,
            WordNotes = wordNotes,
            SourceLanguage = LanguageOption.Normalized(sourceLanguage),
            TargetLanguage = targetLanguage,
            Mode = mode,
        };
    }

    private static int TextLength(string value) => new System.Globalization.StringInfo(value).LengthInTextElements;

    private static string TextPrefix(string value, int count) =>
        TextLength(value) <= count ? value : new System.Globalization.StringInfo(value).SubstringByTextElements(0, count);
}

/// <summary>
/// Shared by success and failure paths. IsSuccess defaults to true, so every failure path above
/// sets it false explicitly.
/// </summary>
public sealed class CoachResult
{
    public string Natural { get; set; } = "";
    public string Simple { get; set; } = "";
    public string Tip { get; set; } = "";
    public bool IsSuccess { get; set; } = true;
    public string Topic { get; set; } = "";
    public string SemanticIntent { get; set; } = "";
    public string KeyPhrase { get; set; } = "";
    public string Scenario { get; set; } = "";
    public List<WordNote> WordNotes { get; set; } = new();
    public string SourceLanguage { get; set; } = "zh-Hans";
    public string TargetLanguage { get; set; } = "en";
    public string Mode { get; set; } = "natural";
}

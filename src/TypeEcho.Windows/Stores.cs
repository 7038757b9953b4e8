using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;

namespace TypeEcho.Windows;

internal static class AtomicFile
{
    public static void WriteText(string path, string contents)
    {
        var temporaryPath = path + ".tmp";
        File.WriteAllText(temporaryPath, contents);
        File.Move(temporaryPath, path, overwrite: true);
    }
}

/// <summary>The API key, kept out of config.json and encrypted for the current Windows user (DPAPI).</summary>
internal static class ApiKeyStore
{
    private static string KeyPath => Path.Combine(Config.SupportDir, "api_key.dat");

    public static string Read()
    {
        try
        {
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(KeyPath), null, DataProtectionScope.CurrentUser);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
        catch { return ""; }
    }

    public static void Write(string key)
    {
        try
        {
            if (key.Length == 0) { File.Delete(KeyPath); return; }
            var bytes = ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(key), null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(KeyPath, bytes);
        }
        catch { }
    }
}

internal static class StoreJson
{
    public static readonly JsonSerializerOptions Options = Create();

    private static JsonSerializerOptions Create()
    {
        var options = new JsonSerializerOptions();
        options.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true));
        options.Converters.Add(new JsonDateConverter());
        return options;
    }
}

internal sealed class JsonDateConverter : JsonConverter<DateTime>
{
    private static readonly DateTime AppleEpoch = new(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Number && reader.TryGetDouble(out var seconds))
            return AppleEpoch.AddSeconds(seconds);
        if (reader.TokenType == JsonTokenType.String && DateTime.TryParse(reader.GetString(),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AllowWhiteSpaces | System.Globalization.DateTimeStyles.RoundtripKind, out var date))
            return date;
        return DateTime.UtcNow;
    }
    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture));
}

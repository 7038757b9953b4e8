/*
 * Appends timestamped diagnostic entries for failed API calls to a log file in an app folder under
 * the user's roaming application-data directory. The two Log methods build a request/response or
 * exception summary with bodies capped at 2000 characters, then pass it to Write. Write serializes
 * appends through one lock and swallows every I/O failure, so logging cannot break the request
 * that triggered it.
 */
using System;
using System.IO;
using System.Text;

namespace TypeEcho.Windows;

internal static class ApiLog
{
    private static readonly object Gate = new();
    private static string? _path;

    private static string LogPath
    {
        get
        {
            // The path is built on first use and assigned only after CreateDirectory succeeds, so
            // a failure there is swallowed by Write and retried on the next call. It is only read
            // inside Write's lock, so this lazy setup is not raced.
            if (_path == null)
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EnglishEcho");
                Directory.CreateDirectory(dir);
                _path = Path.Combine(dir, "api.log");
            }
            return _path;
        }
    }

    public static void Write(string message)
    {
        lock (Gate)
        {
            try
            {
                var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}";
                File.AppendAllText(LogPath, line);
            }
            catch
            {
            }
        }
    }

    public static void LogRequestResponse(Uri? uri, string? bodyJson, int status, byte[] responseBytes)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"URL: {uri}");
        sb.AppendLine($"Request body: {Truncate(bodyJson, 2000)}");
        sb.AppendLine($"Response status: {status}");
        sb.AppendLine($"Response body: {Truncate(Encoding.UTF8.GetString(responseBytes), 2000)}");
        Write(sb.ToString());
    }

    public static void LogException(Uri? uri, string? bodyJson, Exception ex)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"URL: {uri}");
        sb.AppendLine($"Request body: {Truncate(bodyJson, 2000)}");
        sb.AppendLine($"Exception: {ex.GetType().Name}: {ex.Message}");
        Write(sb.ToString());
    }

    private static string Truncate(string? value, int maxLength)
    {
        if (string.IsNullOrEmpty(value)) return "";
        // Cuts to maxLength UTF-16 chars and adds an ellipsis: a 2500-char body logs as 2000 chars
        // plus "...". Null and empty both log as nothing.
        return value.Length <= maxLength ? value : value.Substring(0, maxLength) + "...";
    }
}

/*
 * Speaks text aloud either through a SAPI COM voice or by downloading MP3 audio from Google's
 * translate TTS endpoint and playing it with a WPF MediaPlayer. Speak remembers the text and
 * language, stops current speech, then either splits the text into chunks that play one after
 * another via MediaEnded, or hands the whole text to SAPI on a background task. A generation
 * counter, bumped by StopAll, lets in-flight downloads and callbacks notice they were superseded
 * and drop out. Gate guards the chunk queue and cached voice, and failures in the Google path fall
 * back to SAPI for the unplayed remainder.
 */
namespace TypeEcho.Windows;

using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

/// <summary>Text-to-speech via Windows SAPI or Google (MediaPlayer).</summary>
public static class Speaker
{
    /// <summary>
    /// SAPI speak flags: 1 returns immediately while audio plays; 2 purges queued speech, which
    /// StopAll uses with empty text to silence the voice.
    /// </summary>
    private const int SvsFlagsAsync = 1;
    private const int SvsFPurgeBeforeSpeak = 2;

    private static readonly object Gate = new();
    private static readonly HttpClient Http = new();
    /// <summary>
    /// Holds the Google chunks after the first; one is dequeued each time playback ends.
    /// </summary>
    private static readonly Queue<string> PendingChunks = [];

    private static object? _voice;
    private static string? _voiceLanguage;
    private static MediaPlayer? _player;
    /// <summary>
    /// Each Google chunk captures this value and abandons its work once it differs, e.g. a chunk
    /// started at generation 1 is discarded after a new Speak bumps it to 2.
    /// </summary>
    private static int _playGen;

    public static string LastText { get; private set; } = "";
    public static string LastLanguage { get; private set; } = "en";

    public static void Speak(string text, string? language = null)
    {
        if (text.Length == 0) return;
        Remember(text, language);
        // Must run before chunks are queued, so the queue is cleared and SpeakGoogleChunks reads
        // the already-incremented generation.
        StopAll();

        if (Config.Shared.SpeechEngine == "google")
        {
            SpeakGoogleChunks(ChunkText(text, 190));
            return;
        }

        // Runs off the caller's thread because voice creation, enumeration and the COM calls
        // happen inside SpeakSystem.
        _ = Task.Run(() => SpeakSystem(text));
    }

    /// <summary>
    /// Stores the text for a later Replay without speaking it.
    /// </summary>
    public static void Prepare(string text, string? language = null) => Remember(text, language);

    public static void Replay()
    {
        if (Config.Shared.SpeechMode == "off") return;
        if (LastText.Length == 0) return;
        Speak(LastText, LastLanguage);
    }

    public static void SpeakIfAuto(string text, string mode, string? language = null)
    {
        // Any other mode neither speaks nor remembers the text.
        switch (mode)
        {
            case "auto":
                Speak(text, language);
                break;
            case "manual":
                Prepare(text, language);
                break;
        }
    }

    private static void Remember(string text, string? language)
    {
        if (text.Length == 0) return;
        LastText = text;
        // A null language resolves to the configured target language at the time of the call.
        LastLanguage = language ?? Config.Shared.TargetLanguage;
    }

    private static void SpeakSystem(string text)
    {
        try
        {
            var voice = EnsureVoice();
            if (voice == null) return;
            dynamic d = voice;
            d.Rate = -2;
            d.Speak(text, SvsFlagsAsync);
        }
        catch
        {
            // Dropping the cached voice makes the next EnsureVoice create a fresh COM object.
            lock (Gate) _voice = null;
        }
    }

    private static object? EnsureVoice()
    {
        lock (Gate)
        {
            // A cached voice is reused as is only for the same language; otherwise the existing
            // object gets a new voice selection.
            if (_voice != null && _voiceLanguage == LastLanguage) return _voice;
            var type = Type.GetTypeFromProgID("SAPI.SpVoice");
            if (type == null) return null;
            var v = _voice ?? Activator.CreateInstance(type);
            SelectVoice(v!);
            _voice = v;
            _voiceLanguage = LastLanguage;
            return v;
        }
    }

    private static void SelectVoice(object voice)
    {
        // Only the primary subtag is compared, so "pt-BR" matches any voice whose culture starts
        // with "pt".
        var want = LanguageOption.Locale(LastLanguage).Split('-')[0];
        var hint = Config.Shared.VoiceId;

        // Any COM failure here leaves the voice's current selection unchanged.
        try
        {
            dynamic d = voice;
            dynamic tokens = d.GetVoices("", "");
            var count = (int)tokens.Count;
            object? fallback = null;
            for (var i = 0; i < count; i++)
            {
                dynamic token = tokens.Item(i);
                if (!VoiceCulture(token).StartsWith(want, StringComparison.OrdinalIgnoreCase)) continue;
                // A voice whose Id contains the configured hint wins at once; otherwise the first
                // language match is used, and with no match nothing changes.
                if (hint.Length > 0 && ((string)token.Id).IndexOf(hint, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    d.Voice = token;
                    return;
                }
                fallback ??= token;
            }
            if (fallback != null) d.Voice = fallback;
        }
        catch { }
    }

    private static string VoiceCulture(dynamic token)
    {
        try
        {
            var attrs = (string)token.GetAttribute("language");
            // The attribute is parsed as hex, e.g. "409" becomes 1033 and then "en-US"; unparsable
            // values yield "", which the language check skips.
            return new System.Globalization.CultureInfo(Convert.ToInt32(attrs, 16)).Name;
        }
        catch { return ""; }
    }

    // MARK: Google TTS

    private static void SpeakGoogleChunks(List<string> chunks)
    {
        if (chunks.Count == 0) return;
        lock (Gate)
        {
            PendingChunks.Clear();
            foreach (var c in chunks.Skip(1)) PendingChunks.Enqueue(c);
        }
        PlayGoogleChunk(chunks[0], Volatile.Read(ref _playGen));
    }

    private static void PlayGoogleChunk(string text, int generation)
    {
        var tl = LanguageOption.Locale(LastLanguage);
        var url = $"https://translate.google.com/translate_tts?ie=UTF-8&q={Uri.EscapeDataString(text)}&tl={tl}&total=1&idx=0&textlen={text.Length}&client=tw-ob";

        _ = Task.Run(async () =>
        {
            byte[] data;
            try { data = await Http.GetByteArrayAsync(url).ConfigureAwait(false); }
            catch { FallbackToSystem(generation, text); return; }
            // Empty responses and superseded generations end silently without falling back.
            if (data.Length == 0 || generation != Volatile.Read(ref _playGen)) return;

            string path;
            try
            {
                path = Path.Combine(Path.GetTempPath(), $"typeecho_tts_{Guid.NewGuid():N}.mp3");
                File.WriteAllBytes(path, data);
            }
            catch { FallbackToSystem(generation, text); return; }

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null) { FallbackToSystem(generation, text); return; }
            // MediaPlayer is created on the dispatcher thread, and the generation is checked again
            // because StopAll may run while this is queued.
            dispatcher.BeginInvoke(() =>
            {
                if (generation != Volatile.Read(ref _playGen)) return;
                try
                {
                    // Unhooking first stops the old player's end event from advancing the queue.
                    if (_player != null) { _player.MediaEnded -= OnMediaEnded; _player.Close(); }
                    _player = new MediaPlayer();
                    _player.MediaEnded += OnMediaEnded;
                    _player.Open(new Uri(path));
                    _player.Play();
                }
                catch { FallbackToSystem(generation, text); }
            });
        });
    }

    private static void OnMediaEnded(object? sender, EventArgs e)
    {
        string? next = null;
        lock (Gate)
        {
            if (PendingChunks.Count > 0) next = PendingChunks.Dequeue();
        }
        // An empty queue ends the sequence.
        if (next != null) PlayGoogleChunk(next, Volatile.Read(ref _playGen));
    }

    private static void FallbackToSystem(int generation, string chunk)
    {
        if (generation != Volatile.Read(ref _playGen)) return;
        string text; // the failed chunk and those after it, not the chunks already played
        // Chunks keep their trailing separators, so concatenating them restores the original text.
        lock (Gate) { text = chunk + string.Concat(PendingChunks); PendingChunks.Clear(); }
        if (text.Length > 0) _ = Task.Run(() => SpeakSystem(text));
    }

    private static List<string> ChunkText(string text, int limit)
    {
        // Example with limit 10 and "Hello big world": the slice "Hello big " ends in a space, so
        // it is kept whole and "world" follows as the last chunk. A slice with no separator is cut
        // hard at the limit, and every pass consumes at least one character.
        if (text.Length <= limit) return [text];
        List<string> output = [];
        var remainder = text;
        char[] punct = [' ', '.', ',', '!', '?', ';', ':'];

        while (remainder.Length > limit)
        {
            var slice = remainder[..limit];
            var cut = slice.LastIndexOfAny(punct);
            if (cut >= 0) slice = slice[..(cut + 1)];
            output.Add(slice);
            remainder = remainder[slice.Length..];
        }
        if (remainder.Length > 0) output.Add(remainder);
        return output;
    }

    private static void StopAll()
    {
        void StopPlayer()
        {
            try
            {
                if (_player == null) return;
                _player.MediaEnded -= OnMediaEnded;
                _player.Stop();
                _player.Close();
                _player = null;
            }
            catch { }
        }

        // Incremented before anything else so pending downloads and callbacks see the mismatch.
        Interlocked.Increment(ref _playGen);
        lock (Gate) PendingChunks.Clear();

        try
        {
            if (_voice is { } v)
            {
                dynamic d = v;
                d.Speak("", SvsFPurgeBeforeSpeak);
            }
        }
        catch { }

        var dispatcher = Application.Current?.Dispatcher;
        // The player belongs to the dispatcher thread; it is stopped inline only when there is no
        // dispatcher or this is already its thread.
        if (dispatcher == null || dispatcher.CheckAccess()) StopPlayer();
        else dispatcher.BeginInvoke(StopPlayer);
    }
}

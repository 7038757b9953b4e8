using System.Windows;

namespace TypeEcho.Windows;

/// <summary>The tray application: joins typed text, the coach, the library, the overlay, speech and the tray.</summary>
public partial class App : Application
{
    private CoachService _coach = null!;
    private OverlayWindow _overlay = null!;
    private TrayIcon _tray = null!;
    private KeyboardCapture _capture = null!;
    private SettingsWindow? _settings;
    private Expression? _lastEntry;
    private bool _paused;

    private void App_Startup(object sender, StartupEventArgs e)
    {
        L10n.SetUiLanguage(Config.Shared.UiLanguage);
        ExpressionStore.MigrateIfNeeded();
        _coach = new CoachService(Config.Shared);
        _overlay = new OverlayWindow();
        _tray = new TrayIcon();
        _capture = new KeyboardCapture(HandleTypedText);

        _tray.PauseToggleRequested += () => { _paused = !_paused; _tray.SetPaused(_paused); };
        _tray.ReplayRequested += Speaker.Replay;
        _tray.OpenLibraryRequested += OpenLibrary;
        _tray.ShowOverlayRequested += _overlay.Reshow;
        _tray.ResetOverlayRequested += _overlay.ResetPosition;
        _tray.SettingsRequested += OpenSettings;
        _tray.QuitRequested += Quit;
        _overlay.OnStar += ToggleStar;
        _overlay.OnRephrase += Rephrase;

        if (Config.Shared.OverlayEnabled) _overlay.Reshow();
    }

    /// <summary>Handles a finished line of typed text.</summary>
    private async void HandleTypedText(string typed)
    {
        if (_paused) return;
        var text = InputTextPreprocessor.Prepare(typed);
        if (text == null) return;
        var config = Config.Shared;
        var decision = LanguageDetector.ProcessingDecision(text, config.SourceLanguage, config.TargetLanguage, config.SameLanguageAction);
        if (config.UsageDetectionEnabled) ExpressionStore.RecordUsage(text, decision.SourceLanguage);
        if (!decision.ShouldProcess) return;

        var result = await _coach.CoachAsync(text, decision.SourceLanguage);
        if (!result.IsSuccess)
        {
            _overlay.ShowStatus(result.Tip.Length > 0 ? result.Natural + "\n" + result.Tip : result.Natural);
            return;
        }
        var entry = ExpressionStore.Add(text, result);
        _lastEntry = entry;
        if (config.OverlayEnabled)
        {
            _overlay.Show(text, result);
            _overlay.SetStarred(entry.Starred);
            _overlay.SetLearningCandidate(entry.Candidate?.IsWorthLearning == true);
        }
        Speaker.SpeakIfAuto(result.Natural, config.SpeechMode, result.TargetLanguage);
        _tray.UpdateLastResult(result.Natural, result.TargetLanguage);
    }

    private void ToggleStar()
    {
        if (_lastEntry is not { } entry) return;
        entry.Starred = !entry.Starred;
        ExpressionStore.SetStarred(entry.Id, entry.Starred);
        _overlay.SetStarred(entry.Starred);
    }

    private async void Rephrase()
    {
        if (_overlay.LastContent is not { } shown) return;
        _overlay.MarkRephrasing();
        var result = await _coach.RephraseAsync(shown.Result.Natural, shown.Result.TargetLanguage);
        if (!result.IsSuccess)
        {
            _overlay.ShowStatus(result.Natural);
            return;
        }
        _overlay.ApplyRephrase(result.Natural, result.Tip);
        Speaker.SpeakIfAuto(result.Natural, Config.Shared.SpeechMode, shown.Result.TargetLanguage);
    }

    private void OpenSettings()
    {
        if (_settings == null)
        {
            _settings = new SettingsWindow(_coach, _overlay);
            _settings.Closed += (_, _) => _settings = null;
            _settings.Show();
        }
        _settings.Activate();
    }

    private static void OpenLibrary()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{ExpressionStore.FilePath}\"")
            {
                UseShellExecute = true,
            });
        }
        catch (Exception) { }
    }

    private void Quit()
    {
        Config.Shared.Flush();
        _capture.Dispose();
        _tray.Dispose();
        Shutdown();
    }
}

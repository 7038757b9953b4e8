/*
 * Shows a Windows tray icon whose context menu raises one event per command, and whose tooltip
 * shows the latest result, plain, cut short or scrolling. Menu and tooltip changes go through Post
 * to the SynchronizationContext captured at construction, so the instance should be created on the
 * UI thread. A thread-pool timer drives the scrolling and is guarded by _scrollGate. The static
 * AppEvents subscriptions are removed in Dispose.
 */
using System.Drawing;
using WinForms = System.Windows.Forms;
using ThreadingTimer = System.Threading.Timer;

namespace TypeEcho.Windows;

public sealed class TrayIcon : IDisposable
{
    /// <summary>
    /// Upper bound for tooltip text, which also caps the configured display length.
    /// </summary>
    private const int TooltipLimit = 63;
    public event Action? PauseToggleRequested;
    public event Action? ReplayRequested;
    public event Action? OpenLibraryRequested;
    public event Action? ShowOverlayRequested;
    public event Action? ResetOverlayRequested;
    public event Action? SettingsRequested;
    public event Action? QuitRequested;

    private readonly Config _config = Config.Shared;
    private readonly WinForms.NotifyIcon _icon;
    private readonly SynchronizationContext? _sync;
    /// <summary>
    /// Disabled, so it only displays the last result and never raises a click.
    /// </summary>
    private readonly WinForms.ToolStripMenuItem _lastResultItem = new() { Enabled = false };
    private readonly WinForms.ToolStripMenuItem _pauseItem = new();
    private readonly WinForms.ToolStripMenuItem _replayItem = new();
    private readonly WinForms.ToolStripMenuItem _storeItem = new();
    private readonly WinForms.ToolStripMenuItem _showItem = new();
    private readonly WinForms.ToolStripMenuItem _resetItem = new();
    private readonly WinForms.ToolStripMenuItem _settingsItem = new();
    private readonly WinForms.ToolStripMenuItem _configItem = new();
    private readonly WinForms.ToolStripMenuItem _quitItem = new();
    private string _lastResultText = "";
    private string _lastResultLanguage = "en";
    private bool _paused;
    /// <summary>
    /// Guards _scrollTimer and _scrollOffset, which the timer thread and callers of RefreshTooltip
    /// share.
    /// </summary>
    private readonly object _scrollGate = new();
    private ThreadingTimer? _scrollTimer;
    private int _scrollOffset;

    public TrayIcon()
    {
        WinForms.Application.EnableVisualStyles();
        // Captured once; if it is null, Post runs updates inline on the calling thread.
        _sync = SynchronizationContext.Current;

        _pauseItem.Click += (_, _) => PauseToggleRequested?.Invoke();
        _replayItem.Click += (_, _) => ReplayRequested?.Invoke();
        _storeItem.Click += (_, _) => OpenLibraryRequested?.Invoke();
        _showItem.Click += (_, _) => ShowOverlayRequested?.Invoke();
        _resetItem.Click += (_, _) => ResetOverlayRequested?.Invoke();
        _settingsItem.Click += (_, _) => SettingsRequested?.Invoke();
        _configItem.Click += (_, _) => OpenConfigFile();
        _quitItem.Click += (_, _) => QuitRequested?.Invoke();

        var menu = new WinForms.ContextMenuStrip();
        menu.Items.Add(_lastResultItem);
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add(_pauseItem);
        menu.Items.Add(_replayItem);
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add(_storeItem);
        menu.Items.Add(_showItem);
        menu.Items.Add(_resetItem);
        menu.Items.Add(_settingsItem);
        menu.Items.Add(_configItem);
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add(_quitItem);

        _icon = new WinForms.NotifyIcon
        {
            Icon = LoadAppIcon(),
            Text = "TypeEcho",
            Visible = true,
            ContextMenuStrip = menu,
        };
        // A left click opens settings directly; the right-click menu comes from ContextMenuStrip.
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == WinForms.MouseButtons.Left)
                SettingsRequested?.Invoke();
        };
        AppEvents.MenuBarDisplayChanged += RefreshTooltip;
        AppEvents.OverlayEnabledToggled += RefreshTooltip;
        AppEvents.UiLanguageChanged += RefreshLocalization;
        // Sets the initial labels and tooltip; the items start with no text until this runs.
        RefreshLocalization();
    }

    /// <summary>
    /// Loads the icon as a WPF pack resource; a null stream or any exception falls back to the
    /// stock application icon.
    /// </summary>
    private static Icon LoadAppIcon()
    {
        try
        {
            var uri = new Uri("pack://application:,,,/Assets/TypeEcho.ico");
            var resource = System.Windows.Application.GetResourceStream(uri);
            if (resource is not null)
                return new Icon(resource.Stream);
        }
        catch { }
        return SystemIcons.Application;
    }

    public void SetPaused(bool paused)
    {
        // Stored so a later RefreshLocalization picks the matching label.
        _paused = paused;
        Post(() => _pauseItem.Text = L10n.T(paused ? "恢复翻译" : "暂停翻译"));
    }

    public void UpdateLastResult(string text, string? targetLanguage = null)
    {
        _lastResultText = text;
        // With no language given, the configured target language is used as the tag.
        _lastResultLanguage = targetLanguage ?? _config.TargetLanguage;
        UpdateLastResultItem();
        RefreshTooltip();
    }

    public void RefreshLocalization()
    {
        UpdateLastResultItem();
        _pauseItem.Text = L10n.T(_paused ? "恢复翻译" : "暂停翻译");
        _replayItem.Text = L10n.T("重播发音");
        _storeItem.Text = L10n.T("打开表达库");
        _showItem.Text = L10n.T("显示悬浮窗");
        _resetItem.Text = L10n.T("重置悬浮窗位置");
        _settingsItem.Text = L10n.T("设置…");
        _configItem.Text = L10n.T("打开配置文件");
        _quitItem.Text = L10n.T("退出 TypeEcho");
        RefreshTooltip();
    }

    private void UpdateLastResultItem()
    {
        // Longer text is cut at 80 chars, so a 100-char result shows as 80 chars plus an ellipsis.
        var trimmed = _lastResultText.Length > 80
            ? _lastResultText[..80] + "…"
            : _lastResultText;
        Post(() => _lastResultItem.Text = trimmed.Length == 0
            ? L10n.T("暂无记录")
            : $"[{_lastResultLanguage}] {trimmed}");
    }

    public void RefreshTooltip()
    {
        StopScroll();
        // Only the app name is shown when nothing has been recorded, or when menu-bar display is
        // off while the overlay is on.
        if ((!_config.ShowInMenuBar && _config.OverlayEnabled) || _lastResultText.Length == 0)
        {
            SetTooltip("TypeEcho");
            return;
        }

        // Clamps the configured length to 10..63, so 5 becomes 10 and 100 becomes 63.
        var limit = Math.Min(Math.Max(_config.MenuBarMaxChars, 10), TooltipLimit);
        if (_lastResultText.Length <= limit || !_config.MenuBarScroll)
        {
            var initial = _lastResultText.Length > limit ? _lastResultText[..limit] + "…" : _lastResultText;
            SetTooltip(initial);
            return;
        }

        // Scrolling restarts from the beginning each time the tooltip is refreshed.
        _scrollOffset = 0;
        SetTooltip(ScrollTitle(limit));
        var ticks = 0;
        ThreadingTimer? timer = null;
        // Fires every 300 ms; callbacks from a timer that is no longer current are ignored.
        timer = new ThreadingTimer(_ =>
        {
            lock (_scrollGate)
            {
                if (!ReferenceEquals(_scrollTimer, timer))
                    return;
                // The first six ticks hold the start of the text, so movement begins on the
                // seventh tick, about 2.1 s in.
                if (++ticks <= 6)
                    return;
                _scrollOffset++;
            }
            SetTooltip(ScrollTitle(limit));
        }, null, 300, 300);
        // Published after construction; a tick that arrives before this sees a mismatch and does
        // nothing.
        lock (_scrollGate)
        {
            _scrollTimer = timer;
        }
    }

    private void SetTooltip(string text)
    {
        // NotifyIcon.Text 上限为 63，并且必须由创建它的线程更新。
        var safe = text.Length > TooltipLimit ? text[..TooltipLimit] : text;
        Post(() => _icon.Text = safe);
    }

    private string ScrollTitle(int limit)
    {
        // Two copies joined by a separator let a window run past the end and wrap. For a 70-char
        // text the period is 73 and the combined length is 143, so any offset still yields a full
        // 63-char slice.
        var combined = _lastResultText + " — " + _lastResultText;
        var period = _lastResultText.Length + " — ".Length;
        var offset = _scrollOffset % period;
        return combined.Substring(offset, Math.Min(limit, combined.Length - offset));
    }

    /// <summary>
    /// Disposing and clearing under the lock makes any callback already running fail the
    /// ReferenceEquals check.
    /// </summary>
    private void StopScroll()
    {
        lock (_scrollGate)
        {
            _scrollTimer?.Dispose();
            _scrollTimer = null;
        }
    }

    /// <summary>
    /// Opens the config path in Explorer, quoted so spaces survive; launch failures are ignored.
    /// </summary>
    private static void OpenConfigFile()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{Config.ConfigPath}\"")
            {
                UseShellExecute = true,
            });
        }
        catch (Exception) { }
    }

    private void Post(Action action)
    {
        if (_sync is not null)
            _sync.Post(_ => action(), null);
        else
            action();
    }

    public void Dispose()
    {
        // Stops the timer first so no tick posts to an icon that is being disposed.
        StopScroll();
        AppEvents.MenuBarDisplayChanged -= RefreshTooltip;
        AppEvents.OverlayEnabledToggled -= RefreshTooltip;
        AppEvents.UiLanguageChanged -= RefreshLocalization;
        // Hidden before disposal so the icon leaves the tray at once.
        _icon.Visible = false;
        _icon.Dispose();
    }
}

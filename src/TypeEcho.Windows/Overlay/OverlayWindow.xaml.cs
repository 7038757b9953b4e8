/*
 * Shows a floating overlay with the coaching result for typed text. It has a language and mode
 * header, clickable word tokens or a word breakdown grouped by role, an optional example and
 * explanation, and star and rephrase actions that are raised as events. Public entry points run on
 * the UI thread through OnUi and update private text fields; Render then rebuilds the content, and
 * Present places the window, shows it and restarts the auto-hide timer. Position and width are
 * kept in Config.Shared as an invariant-culture "x,y,w,h" string and restored once the native
 * window exists. Each move or resize is clamped inside an 8-DIP inset of the work area the window
 * overlaps most, and _initialized and _isClamping stop the location and size handlers from running
 * too early or recursing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace TypeEcho.Windows;

public partial class OverlayWindow : Window
{
    /// <summary>
    /// These are the Win32 extended-style index and the no-activate and tool-window flags; together
    /// they stop the overlay becoming the active window when clicked and keep it out of the
    /// taskbar.
    /// </summary>
    private const int GwlpExStyle = -20;
    private const int WsExNoActivate = 0x08000000;
    private const int WsExToolWindow = 0x00000080;
    public event Action? OnStar;
    public event Action? OnRephrase;
    /// <summary>
    /// Holds the uncapped raw text and the result from the last Show. Reshow and the hide timer use
    /// it to bring the result back after a status message, and ApplyRephrase updates its Natural
    /// and Tip in place.
    /// </summary>
    public (string Raw, CoachResult Result)? LastContent { get; private set; }

    private string _raw = "";
    private string _natural = "";
    private string _simple = "";
    private string _tip = "";
    private string _sourceLanguage = "zh-Hans";
    private string _targetLanguage = "en";
    /// <summary>
    /// Only the exact value "natural" gives the plain word-flow layout; every other mode can add
    /// the breakdown, example and tip.
    /// </summary>
    private string _mode = "natural";
    private List<WordNote> _wordNotes = [];
    private bool _isStatus;
    private bool _isStarred;
    private bool _isRephrasing;
    /// <summary>
    /// Show resets all four flags; the starred, rephrasing and learning flags only change the
    /// action row.
    /// </summary>
    private bool _isLearningCandidate;
    private OverlayTheme _theme = Themes["mint"];
    private readonly DispatcherTimer _hideTimer;
    /// <summary>
    /// Set while ClampToVisible writes Left, Top and Width, so the LocationChanged and SizeChanged
    /// events those writes raise return at once instead of clamping again.
    /// </summary>
    private bool _isClamping;
    private bool _initialized;
    /// <summary>
    /// Frames outside the usable limits are treated as bad and replaced by the default origin; the
    /// overlay limits bound any width the user picks.
    /// </summary>
    private const double MinUsableWidth = 200, MaxUsableWidth = 2000, MinUsableHeight = 40, MaxUsableHeight = 600;
    private const double MinOverlayWidth = 420, MaxOverlayWidth = 1000, BottomOffset = 80;
    private bool _resizing;
    private double _resizeStartWidth;
    /// <summary>
    /// Width and pointer X captured at mouse-down, so each move sets the width to start width plus
    /// the total pointer offset instead of adding up small steps.
    /// </summary>
    private double _resizeStartX;

    /// <summary>
    /// Each theme colours the natural text, the example and the tip, and BuildBreakdown reuses the
    /// three as its first palette entries; ThemeNamed falls back to mint for unknown ids.
    /// </summary>
    private static readonly Dictionary<string, OverlayTheme> Themes = new()
    {
        ["mint"] = new() { Natural = Color.FromRgb(0x00, 0xFF, 0xCC), Simple = Color.FromRgb(0xFF, 0xD4, 0x78), Tip = Color.FromRgb(0x8F, 0xB8, 0xFF) },
        ["white"] = new() { Natural = Color.FromRgb(0xFF, 0xFF, 0xFF), Simple = Color.FromArgb(0xE6, 0xFF, 0xFF, 0xFF), Tip = Color.FromArgb(0xA6, 0xFF, 0xFF, 0xFF) },
        ["gold"] = new() { Natural = Color.FromRgb(0xFF, 0xD6, 0x4D), Simple = Color.FromRgb(0xFF, 0xB8, 0x66), Tip = Color.FromRgb(0xF2, 0xCC, 0x99) },
        ["cyan"] = new() { Natural = Color.FromRgb(0x59, 0xD9, 0xFF), Simple = Color.FromRgb(0x80, 0xF2, 0xD9), Tip = Color.FromRgb(0x99, 0xB3, 0xFF) },
        ["pink"] = new() { Natural = Color.FromRgb(0xFF, 0x99, 0xBF), Simple = Color.FromRgb(0xFF, 0xBF, 0x99), Tip = Color.FromRgb(0xE6, 0xB3, 0xF2) },
    };
    /// <summary>
    /// Fourth and fifth breakdown group colours, after the three theme colours.
    /// </summary>
    private static readonly Color PaletteRose = Color.FromRgb(0xFF, 0x9E, 0xB8);
    private static readonly Color PaletteGreen = Color.FromRgb(0xB8, 0xE6, 0x8C);
    private static readonly SolidColorBrush WhiteBrush = Frozen(Colors.White);
    private static readonly SolidColorBrush GrayBrush = Frozen(Color.FromRgb(0xAA, 0xAA, 0xAA));
    private static readonly SolidColorBrush StarBrush = Frozen(Color.FromRgb(0xFF, 0xD6, 0x0A));

    /// <summary>
    /// The width is clamped from config before a handle exists. The press handler is added with
    /// handledEventsToo set, so dragging still starts when a child already handled the press.
    /// EnsureHandle creates the native window at once, so OnSourceInitialized applies styles and
    /// position before the first Show.
    /// </summary>
    public OverlayWindow()
    {
        InitializeComponent();
        Width = Math.Clamp(Config.Shared.OverlayWidth, MinOverlayWidth, MaxOverlayWidth);
        _hideTimer = new DispatcherTimer();
        _hideTimer.Tick += HideTimer_Tick;
        LocationChanged += OverlayWindow_LocationChanged;
        SizeChanged += OverlayWindow_SizeChanged;
        AddHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler(Window_MouseLeftButtonDown), true);
        new WindowInteropHelper(this).EnsureHandle();
    }

    /// <summary>
    /// The new flags are ORed into the existing extended style. _initialized is set before
    /// RestorePosition, so the moves it makes already pass through the LocationChanged handler's
    /// clamping and saving.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var hwnd = new WindowInteropHelper(this).Handle;
        long ex = GetWindowLongPtr(hwnd, GwlpExStyle).ToInt64();
        SetWindowLongPtr(hwnd, GwlpExStyle, new IntPtr(ex | WsExNoActivate | WsExToolWindow));
        _initialized = true;
        RestorePosition();
        ApplyAppearance();
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong32(IntPtr hWnd, int nIndex);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int nIndex);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern int SetWindowLong32(IntPtr hWnd, int nIndex, int dwNewLong);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);
    /// <summary>
    /// In 64-bit processes IntPtr.Size is 8 and the Ptr entry points are called; 32-bit user32
    /// exports only the Long variants, so the value is widened or narrowed through int.
    /// </summary>
    private static IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex) => IntPtr.Size == 8 ? GetWindowLongPtr64(hWnd, nIndex) : new IntPtr(GetWindowLong32(hWnd, nIndex));
    private static void SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr value)
    {
        if (IntPtr.Size == 8) SetWindowLongPtr64(hWnd, nIndex, value);
        else SetWindowLong32(hWnd, nIndex, value.ToInt32());
    }

    /// <summary>
    /// Caps are counted in text elements: raw 80, natural and example 220, tip 3000. A null
    /// WordNotes becomes empty, and the configured auto-hide seconds are passed on, where 0 leaves
    /// the overlay up.
    /// </summary>
    public void Show(string raw, CoachResult result)
    {
        OnUi(() =>
        {
            LastContent = (raw, result);
            _isStatus = false; _isStarred = false; _isRephrasing = false; _isLearningCandidate = false;
            _raw = Capped(raw, 80);
            _natural = Capped(result.Natural, 220);
            _simple = Capped(result.Simple, 220);
            _tip = Capped(result.Tip, 3000);
            _wordNotes = result.WordNotes ?? [];
            _sourceLanguage = result.SourceLanguage;
            _targetLanguage = result.TargetLanguage;
            _mode = result.Mode;
            Render();
            Present(Config.Shared.AutoHideSeconds);
        });
    }

    /// <summary>
    /// With auto-hide off and forceTimed false, the status stays until replaced: AutoHideSeconds 0
    /// and seconds 3 gives 0. With forceTimed true it gives 3, and when the timer fires
    /// HideTimer_Tick brings back LastContent. Config is read on the calling thread, before
    /// marshalling.
    /// </summary>
    public void ShowStatus(string message, int seconds = 3, bool forceTimed = false)
    {
        int effectiveSeconds = !forceTimed && Config.Shared.AutoHideSeconds == 0 ? 0 : seconds;
        OnUi(() =>
        {
            _isStatus = true;
            _raw = "";
            _natural = message;
            _simple = "";
            _tip = "";
            _wordNotes = [];
            Render();
            Present(effectiveSeconds);
        });
    }

    /// <summary>
    /// An empty tip keeps the current tip. LastContent's result gets the uncapped text, so a later
    /// Reshow shows the rephrased sentence. Word notes are cleared, so the word flow tooltips fall
    /// back to the plain hint.
    /// </summary>
    public void ApplyRephrase(string natural, string tip)
    {
        OnUi(() =>
        {
            _isRephrasing = false;
            _natural = Capped(natural, 220);
            _wordNotes = [];
            if (tip.Length > 0) _tip = Capped(tip, 3000);
            if (LastContent is var (_, result))
            {
                result.Natural = natural;
                if (tip.Length > 0) result.Tip = tip;
            }
            Render();
            Present(Config.Shared.AutoHideSeconds);
        });
    }

    public void MarkRephrasing() => OnUi(() => { _isRephrasing = true; UpdateActionRow(); });
    public void SetStarred(bool starred) => OnUi(() => { _isStarred = starred; UpdateActionRow(); });
    public void SetLearningCandidate(bool worthLearning) => OnUi(() => { _isLearningCandidate = worthLearning; UpdateActionRow(); });
    /// <summary>
    /// With no content yet, a status is shown with 0 seconds, so it stays until real content
    /// arrives.
    /// </summary>
    public void Reshow() => OnUi(() =>
    {
        if (LastContent is var (raw, result)) Show(raw, result);
        else ShowStatus(L10n.T("TypeEcho 运行中，开始打字吧"), 0);
    });
    /// <summary>
    /// Centres the window again and saves that frame; SaveFrame skips the write if the result is
    /// not usable.
    /// </summary>
    public void ResetPosition() => OnUi(() => { MoveToDefaultOrigin(); SaveFrame(); });
    public void SetWidth(double width) => OnUi(() => ResizeToWidth(width));
    public void HideOverlay() => OnUi(() => { _hideTimer.Stop(); Hide(); });

    /// <summary>
    /// Opacities are clamped to 0..1 and the background alpha is 255 times that value, truncated by
    /// the byte cast. For example 0.85 gives 216. Text opacity applies to the whole content panel.
    /// </summary>
    public void ApplyAppearance()
    {
        OnUi(() =>
        {
            _theme = ThemeNamed(Config.Shared.OverlayTextTheme);
            double alpha = Math.Clamp(Config.Shared.OverlayOpacity, 0, 1);
            BackgroundBorder.Background = new SolidColorBrush(Color.FromArgb((byte)(255 * alpha), 30, 30, 30));
            ContentPanel.Opacity = Math.Clamp(Config.Shared.OverlayTextOpacity, 0, 1);
            Render();
        });
    }

    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Unknown modes are labelled as natural here, while Render still gives them the non-natural
    /// layout.
    /// </summary>
    private string ModeName => _mode switch
    {
        "literal" => L10n.T("直译"),
        "learning" => L10n.T("学习讲解"),
        "polish" => L10n.T("润色"),
        _ => L10n.T("自然"),
    };

    private static OverlayTheme ThemeNamed(string id) => Themes.TryGetValue(id, out var t) ? t : Themes["mint"];

    private void Render()
    {
        HeaderText.Text = _isStatus
            ? L10n.T("状态")
            : $"{LanguageOption.Name(_sourceLanguage)} → {LanguageOption.Name(_targetLanguage)}  ·  {ModeName}  ·  {_raw}";

        // A status shows one bold message; natural mode always shows the word flow; other modes
        // show the breakdown when word notes exist, else the word flow.
        bool natural = !_isStatus && _mode == "natural";
        BodyHost.Content = _isStatus
            ? new TextBlock { Text = _natural, FontSize = 16, FontWeight = FontWeights.Bold, Foreground = WhiteBrush, TextWrapping = TextWrapping.Wrap }
            : (!natural && _wordNotes.Count > 0 ? BuildBreakdown() : BuildWordFlow());

        bool showExample = !_isStatus && !natural && _simple.Length > 0;
        ExampleBlock.Visibility = showExample ? Visibility.Visible : Visibility.Collapsed;
        if (showExample)
        {
            ExampleLabel.Text = L10n.T("例句");
            ExampleText.Text = _simple;
            ExampleText.Foreground = Frozen(_theme.Simple);
        }
        bool showTip = !_isStatus && !natural && _tip.Length > 0;
        TipBlock.Visibility = showTip ? Visibility.Visible : Visibility.Collapsed;
        if (showTip)
        {
            TipLabel.Text = L10n.T("语法讲解");
            TipText.Text = _tip;
            TipText.Foreground = Frozen(_theme.Tip);
        }
        // The action row is hidden for status messages and for empty natural text, so star and
        // rephrase only act on a real result.
        ActionRow.Visibility = !_isStatus && _natural.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateActionRow();
    }

    private void UpdateActionRow()
    {
        StarButtonText.Text = (_isStarred ? "★ " : "☆ ") + L10n.T(_isStarred ? "已收藏" : _isLearningCandidate ? "值得掌握" : "收藏");
        StarButtonText.Foreground = _isStarred ? StarBrush : GrayBrush;
        RephraseButtonText.Text = "🔄 " + L10n.T(_isRephrasing ? "思考中…" : "换一种说法");
        RephraseButtonText.Foreground = GrayBrush;
        RephraseButton.IsEnabled = !_isRephrasing;
    }

    /// <summary>
    /// Consecutive notes with the same role form one group, so roles A, A, B, A give three groups:
    /// (A, A), (B), (A). Each group's colour comes from its index modulo 5, so a sixth group reuses
    /// the first colour. An empty role gets no label chip, and the chip background is the group
    /// colour at alpha 0x26.
    /// </summary>
    private UIElement BuildBreakdown()
    {
        Color[] palette = [_theme.Natural, _theme.Simple, _theme.Tip, PaletteRose, PaletteGreen];
        var groups = new List<(string Role, List<WordNote> Notes)>();
        foreach (var note in _wordNotes)
        {
            if (groups.Count > 0 && groups[^1].Role == note.Role) groups[^1].Notes.Add(note);
            else groups.Add((note.Role, [note]));
        }
        var wrap = new WrapPanel();
        for (int i = 0; i < groups.Count; i++)
        {
            var (role, notes) = groups[i];
            var color = palette[i % palette.Length];
            var chunk = new StackPanel { Margin = new Thickness(0, 5, 14, 5) };
            if (role.Length > 0)
            {
                chunk.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(4), Background = Frozen(Color.FromArgb(0x26, color.R, color.G, color.B)),
                    Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(0, 0, 0, 4), HorizontalAlignment = HorizontalAlignment.Left,
                    Child = new TextBlock { Text = role, FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = Frozen(color) },
                });
            }
            var row = new WrapPanel();
            foreach (var note in notes)
            row.Children.Add(BuildWordColumn(note, color));
            chunk.Children.Add(row);
            wrap.Children.Add(chunk);
        }
        return wrap;
    }

    /// <summary>
    /// The word is underlined in the group colour with its translation below. The whole column is
    /// one button, and its click speaks the punctuation-trimmed word, captured before the lambda.
    /// </summary>
    private UIElement BuildWordColumn(WordNote note, Color color)
    {
        var column = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        column.Children.Add(new Border
        {
            BorderBrush = Frozen(color), BorderThickness = new Thickness(0, 0, 0, 2), Padding = new Thickness(0, 0, 0, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock { Text = note.Word, FontSize = 17, FontWeight = FontWeights.SemiBold, Foreground = WhiteBrush },
        });
        column.Children.Add(new TextBlock { Text = note.Translation, FontSize = 11, Foreground = WhiteBrush });
        string word = TrimPunctuation(note.Word);
        var button = new Button { Template = (ControlTemplate)FindResource("PlainButtonTemplate"), Cursor = Cursors.Hand, Content = column, ToolTip = WordHelp(note) };
        button.Click += (_, _) => SpeakWord(word);
        return button;
    }

    /// <summary>
    /// A null separator array splits on any whitespace, and empty entries are dropped, so runs of
    /// spaces yield no blank tokens.
    /// </summary>
    private UIElement BuildWordFlow()
    {
        var tokens = _natural.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var flow = new WrapPanel();
        var naturalBrush = Frozen(_theme.Natural);
        for (int i = 0; i < tokens.Length; i++)
        {
            var token = tokens[i];
            var note = WordNoteFor(token, i);
            string word = TrimPunctuation(token);
            var button = new Button
            {
                Template = (ControlTemplate)FindResource("PlainButtonTemplate"), Cursor = Cursors.Hand, Margin = new Thickness(0, 0, 6, 4),
                Content = new TextBlock { Text = token, FontSize = 17, FontWeight = FontWeights.SemiBold, Foreground = naturalBrush },
                ToolTip = WordHelp(note),
            };
            button.Click += (_, _) => SpeakWord(word);
            flow.Children.Add(button);
        }
        return flow;
    }

    /// <summary>
    /// Matching is by position first. Token i takes note i whenever that index exists, even if the
    /// words differ. Only tokens past the note count fall back to the first note whose trimmed,
    /// lower-cased word equals the token. With 5 tokens and 3 notes, tokens 0 to 2 take notes 0 to
    /// 2, and tokens 3 and 4 are searched by text.
    /// </summary>
    private WordNote? WordNoteFor(string token, int index)
    {
        if (index < _wordNotes.Count) return _wordNotes[index];
        string normalized = TrimPunctuation(token).ToLowerInvariant();
        return _wordNotes.FirstOrDefault(n => TrimPunctuation(n.Word).ToLowerInvariant() == normalized);
    }

    /// <summary>
    /// Empty word or translation lines are dropped, and a null note leaves only the click hint.
    /// </summary>
    private static string WordHelp(WordNote? note)
    {
        var lines = new List<string>();
        if (note != null) { lines.Add(note.Word); lines.Add(note.Translation); }
        lines.Add(L10n.T("点击播放单词发音"));
        return string.Join("\n", lines.Where(s => s.Length > 0));
    }

    private void StarButton_Click(object sender, RoutedEventArgs e) => OnStar?.Invoke();
    /// <summary>
    /// Guards the rephrasing flag as well as the disabled button, so a click that arrives before
    /// the button updates cannot raise a second request.
    /// </summary>
    private void RephraseButton_Click(object sender, RoutedEventArgs e) { if (!_isRephrasing) OnRephrase?.Invoke(); }
    private void CloseButton_Click(object sender, RoutedEventArgs e) => HideOverlay();
    /// <summary>
    /// Speaks in the target language; tokens made only of punctuation trim to empty and are not
    /// spoken.
    /// </summary>
    private void SpeakWord(string word) { if (word.Length > 0) Speaker.Speak(word, _targetLanguage); }

    // MARK: Dragging and resizing
    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Presses on any button or on the resize handle return early so their own clicks work.
        // DragMove runs until the button is released and throws InvalidOperationException if the
        // button is already up, which is ignored. Afterwards the auto-hide countdown starts again
        // from full.
        if (e.ButtonState != MouseButtonState.Pressed) return;
        var source = e.OriginalSource as DependencyObject;
        if (FindAncestor<Button>(source) != null) return;
        var border = FindAncestor<Border>(source);
        // FindAncestor returns the nearest Border, so this only matches when that nearest border
        // is the handle itself.
        if (border != null && border == ResizeHandle) return;
        try { DragMove(); } catch (InvalidOperationException) { }
        if (IsVisible && Config.Shared.AutoHideSeconds > 0) RestartHideTimer(Config.Shared.AutoHideSeconds);
    }

    /// <summary>
    /// Visual parents are followed for Visual nodes and logical parents otherwise, for example a
    /// text Run. The start node counts if it is already T, and null comes back when no ancestor
    /// matches.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current != null && current is not T)
            current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
        return current as T;
    }

    /// <summary>
    /// Marking the press handled is not enough, because the window's handler also sees handled
    /// events; it skips the handle itself.
    /// </summary>
    private void ResizeHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _resizing = true;
        _resizeStartWidth = Width;
        _resizeStartX = e.GetPosition(this).X;
        ResizeHandle.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// Acts only while this handle holds mouse capture, so moves after capture is lost do nothing.
    /// </summary>
    private void ResizeHandle_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_resizing || !ResizeHandle.IsMouseCaptured) return;
        double deltaX = e.GetPosition(this).X - _resizeStartX;
        ResizeToWidth(_resizeStartWidth + deltaX);
    }

    /// <summary>
    /// The frame is saved once on release rather than on every move.
    /// </summary>
    private void ResizeHandle_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _resizing = false;
        ResizeHandle.ReleaseMouseCapture();
        SaveFrame();
    }

    /// <summary>
    /// The width is clamped to 420..1000, then ClampToVisible may narrow it further to fit the
    /// screen. The final Width is what gets saved to OverlayWidth.
    /// </summary>
    private void ResizeToWidth(double width)
    {
        Width = Math.Clamp(width, MinOverlayWidth, MaxOverlayWidth);
        ClampToVisible();
        SaveFrame();
        Config.Shared.OverlayWidth = Width;
    }

    // MARK: Screen confinement
    private Rect CurrentRect() => new(Left, Top, Width, Math.Clamp(ActualHeight, MinUsableHeight, MaxUsableHeight));

    /// <summary>
    /// WinForms reports working areas in physical pixels, and dividing by this window's DPI scale
    /// gives DIPs. For example 1920 px at 150% gives 1280. The same scale is used for every
    /// monitor.
    /// </summary>
    private Rect PxToDip(System.Drawing.Rectangle px)
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        return new Rect(px.X / dpi.DpiScaleX, px.Y / dpi.DpiScaleY, px.Width / dpi.DpiScaleX, px.Height / dpi.DpiScaleY);
    }

    private List<Rect> ScreenWorkAreas() => WinForms.Screen.AllScreens.Select(s => PxToDip(s.WorkingArea)).ToList();

    /// <summary>
    /// A rect is usable when its size is inside the usable limits and it touches at least one work
    /// area.
    /// </summary>
    private bool IsRectUsable(Rect rect)
    {
        if (rect.Width is < MinUsableWidth or > MaxUsableWidth) return false;
        if (rect.Height is < MinUsableHeight or > MaxUsableHeight) return false;
        return ScreenWorkAreas().Any(area => area.IntersectsWith(rect));
    }

    /// <summary>
    /// Picks the work area with the largest overlap; when none overlap, it falls back to the
    /// primary work area.
    /// </summary>
    private Rect TargetScreenWorkArea(Rect rect)
    {
        Rect best = default;
        double bestArea = 0;
        foreach (var area in ScreenWorkAreas())
        {
            var overlap = Rect.Intersect(area, rect);
            if (overlap.IsEmpty) continue;
            double overlapArea = overlap.Width * overlap.Height;
            if (overlapArea > bestArea) { bestArea = overlapArea; best = area; }
        }
        return bestArea > 0 ? best : SystemParameters.WorkArea;
    }

    /// <summary>
    /// Insets the work area by 8 on each side, with width and height floored at 0.
    /// </summary>
    private static Rect VisibleArea(Rect workArea) => new(workArea.X + 8, workArea.Y + 8, Math.Max(workArea.Width - 16, 0), Math.Max(workArea.Height - 16, 0));

    private bool IsFullyVisible(Rect rect) => VisibleArea(TargetScreenWorkArea(rect)).Contains(rect);

    /// <summary>
    /// Take an inset area from 8 to 1912 and a window at X 1700 that is 600 wide. The width stays
    /// 600 and X becomes min(max(1700, 8), 1912 - 600) = 1312. A window taller than the area is
    /// pinned to its top, and Width is only written when it changes by more than 0.5.
    /// </summary>
    private void ClampToVisible()
    {
        if (_isClamping) return;
        var rect = CurrentRect();
        if (IsFullyVisible(rect)) return;
        var visible = VisibleArea(TargetScreenWorkArea(rect));
        double width = Math.Min(rect.Width, visible.Width);
        double clampedX = Math.Min(Math.Max(rect.X, visible.Left), visible.Right - width);
        double clampedY = Math.Min(Math.Max(rect.Y, visible.Top), Math.Max(visible.Top, visible.Bottom - rect.Height));
        _isClamping = true;
        Left = clampedX;
        Top = clampedY;
        if (Math.Abs(width - rect.Width) > 0.5) Width = width;
        _isClamping = false;
    }

    /// <summary>
    /// Centres on the primary work area with the bottom 80 DIPs above the work area bottom. Before
    /// layout ActualHeight is 0, which CurrentRect raises to 40.
    /// </summary>
    private void MoveToDefaultOrigin()
    {
        var workArea = SystemParameters.WorkArea;
        Left = workArea.Left + (workArea.Width - Width) / 2;
        Top = workArea.Bottom - BottomOffset - CurrentRect().Height;
    }

    /// <summary>
    /// Width comes from OverlayWidth. The saved width and height are only used to check that the
    /// frame is usable, and any parse failure or bad frame means the default origin is used.
    /// </summary>
    private void RestorePosition()
    {
        Width = Math.Clamp(Config.Shared.OverlayWidth, MinOverlayWidth, MaxOverlayWidth);
        var parts = Config.Shared.OverlayFrame.Split(',');
        if (parts.Length == 4
            && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double x)
            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double y)
            && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double w)
            && double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double h)
            && IsRectUsable(new Rect(x, y, w, h)))
        {
            Left = x; Top = y;
        }
        else MoveToDefaultOrigin();
        ClampToVisible();
    }

    /// <summary>
    /// Unusable frames are not written, so the last good frame stays in config.
    /// </summary>
    private void SaveFrame()
    {
        var rect = CurrentRect();
        if (!IsRectUsable(rect)) return;
        Config.Shared.OverlayFrame = $"{rect.X.ToString(CultureInfo.InvariantCulture)},{rect.Y.ToString(CultureInfo.InvariantCulture)},{rect.Width.ToString(CultureInfo.InvariantCulture)},{rect.Height.ToString(CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// Each user move is clamped and saved. A visible overlay with auto-hide on restarts its
    /// countdown.
    /// </summary>
    private void OverlayWindow_LocationChanged(object? sender, EventArgs e)
    {
        if (!_initialized || _isClamping) return;
        ClampToVisible();
        SaveFrame();
        if (IsVisible && Config.Shared.AutoHideSeconds > 0) RestartHideTimer(Config.Shared.AutoHideSeconds);
    }

    /// <summary>
    /// Size changes are clamped but not saved; saving happens on resize release, on moves and in
    /// ResizeToWidth.
    /// </summary>
    private void OverlayWindow_SizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (!_initialized || _isClamping) return;
        ClampToVisible();
    }

    /// <summary>
    /// The close button shows only when auto-hide is on. The timer takes the given seconds, which
    /// for a status message can differ from the config value.
    /// </summary>
    private void Present(int autoHideSeconds)
    {
        if (!IsRectUsable(CurrentRect())) MoveToDefaultOrigin();
        ClampToVisible();
        if (!IsVisible) Show();
        CloseButton.Visibility = Config.Shared.AutoHideSeconds > 0 ? Visibility.Visible : Visibility.Collapsed;
        RestartHideTimer(autoHideSeconds);
    }

    private void RestartHideTimer(int seconds)
    {
        _hideTimer.Stop();
        if (seconds <= 0) return;
        _hideTimer.Interval = TimeSpan.FromSeconds(seconds);
        _hideTimer.Start();
    }

    /// <summary>
    /// With auto-hide off, only a forced status timer can run, so its expiry brings back the last
    /// result instead of hiding. With no result it hides.
    /// </summary>
    private void HideTimer_Tick(object? sender, EventArgs e)
    {
        _hideTimer.Stop();
        if (Config.Shared.AutoHideSeconds == 0 && LastContent is var (raw, result)) Show(raw, result);
        else Hide();
    }

    /// <summary>
    /// Invoke is synchronous, so callers on other threads wait until the change has been applied.
    /// </summary>
    private void OnUi(Action action)
    {
        if (Dispatcher.CheckAccess()) action();
        else Dispatcher.Invoke(action);
    }

    /// <summary>
    /// Counts text elements, so emoji and combining marks are never split. A 230-element string
    /// capped at 220 returns 220 elements plus an ellipsis.
    /// </summary>
    private static string Capped(string s, int limit)
    {
        var info = new StringInfo(s);
        if (info.LengthInTextElements <= limit) return s;
        return info.SubstringByTextElements(0, limit) + "…";
    }

    /// <summary>
    /// Only leading and trailing punctuation is removed: "hello," becomes "hello", "don't" keeps
    /// its apostrophe, and "..." becomes empty.
    /// </summary>
    private static string TrimPunctuation(string s)
    {
        int start = 0, end = s.Length;
        while (start < end && char.IsPunctuation(s[start])) start++;
        while (end > start && char.IsPunctuation(s[end - 1])) end--;
        return s[start..end];
    }

    /// <summary>
    /// All three colours are required at construction and cannot change afterwards.
    /// </summary>
    private sealed class OverlayTheme
    {
        public required Color Natural { get; init; }
        public required Color Simple { get; init; }
        public required Color Tip { get; init; }
    }
}

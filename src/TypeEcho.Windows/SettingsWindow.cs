using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace TypeEcho.Windows;

/// <summary>
/// Every user-facing setting, grouped as 翻译 / 显示 / 语音 / 输入. Each control writes its
/// <see cref="Config.Shared"/> property as soon as it changes; the window rebuilds itself in the new UI language.
/// </summary>
public sealed class SettingsWindow : Window
{
    private static Config Config => Config.Shared;
    private readonly CoachService _coach;
    private readonly OverlayWindow _overlay;
    private readonly StackPanel _panel = new() { Margin = new Thickness(16) };
    private StackPanel _group = new();
    private IReadOnlyList<string> _models = Config.BuiltinModels;

    public SettingsWindow(CoachService coach, OverlayWindow overlay)
    {
        _coach = coach;
        _overlay = overlay;
        Width = 560;
        Height = 760;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Content = new ScrollViewer { Content = _panel };
        Build();
        AppEvents.UiLanguageChanged += Build;
        Closed += (_, _) => AppEvents.UiLanguageChanged -= Build;
    }

    private void Build()
    {
        Title = L10n.T("TypeEcho 设置");
        _panel.Children.Clear();
        var languages = LanguageOption.Supported.Select(o => (o.Id, o.DisplayName)).ToArray();

        Group("翻译");
        Text("API 地址", Config.ApiBase, v => Config.ApiBase = v);
        var key = new PasswordBox { Password = Config.ApiKey };
        key.PasswordChanged += (_, _) => Config.ApiKey = key.Password;
        Row("API Key", key);
        Row("模型", ModelPicker());
        Choice("源语言", new[] { ("auto", L10n.T("自动检测")) }.Concat(languages), Config.SourceLanguage, v => Config.SourceLanguage = v);
        Choice("目标语言", languages, Config.TargetLanguage, v => Config.TargetLanguage = v);
        Choice("翻译模式", Keys(("natural", "自然"), ("literal", "直译"), ("learning", "学习讲解")), Config.TranslationMode, v => Config.TranslationMode = v);
        Choice("同语言输入", Keys(("skip", "跳过"), ("polish", "润色")), Config.SameLanguageAction, v => Config.SameLanguageAction = v);
        Choice("讲解语言", Keys(("system", "跟随界面语言"), ("source", "源语言"), ("target", "目标语言"), ("manual", "手动选择")),
            Config.ExplanationLanguagePolicy, v => Config.ExplanationLanguagePolicy = v);
        Choice("手动讲解语言", languages, Config.ExplanationLanguage, v => Config.ExplanationLanguage = v);

        Group("显示");
        Choice("界面语言", new[] { ("system", L10n.T("跟随系统")) }.Concat(L10n.SupportedLanguages.Select(id => (id, LanguageOption.Name(id)))),
            Config.UiLanguage, v =>
            {
                Config.UiLanguage = v;
                L10n.SetUiLanguage(v);
                AppEvents.RaiseUiLanguageChanged();
            });
        Check("启用悬浮窗", Config.OverlayEnabled, v => { Config.OverlayEnabled = v; AppEvents.RaiseOverlayEnabledToggled(); });
        Check("在托盘提示中显示结果", Config.ShowInMenuBar, v => { Config.ShowInMenuBar = v; AppEvents.RaiseMenuBarDisplayChanged(); });
        Number("提示最多字数", Config.MenuBarMaxChars, v => { Config.MenuBarMaxChars = v; AppEvents.RaiseMenuBarDisplayChanged(); });
        Check("滚动显示长结果", Config.MenuBarScroll, v => { Config.MenuBarScroll = v; AppEvents.RaiseMenuBarDisplayChanged(); });
        Choice("文字配色", Keys(("mint", "薄荷"), ("white", "白色"), ("gold", "金色"), ("cyan", "青色"), ("pink", "粉色")),
            Config.OverlayTextTheme, v => { Config.OverlayTextTheme = v; _overlay.ApplyAppearance(); });
        Slide("背景不透明度", 0.1, 1, Config.OverlayOpacity, v => { Config.OverlayOpacity = v; _overlay.ApplyAppearance(); });
        Slide("文字不透明度", 0.1, 1, Config.OverlayTextOpacity, v => { Config.OverlayTextOpacity = v; _overlay.ApplyAppearance(); });
        Slide("悬浮窗宽度", 420, 1000, Config.OverlayWidth, _overlay.SetWidth);
        Number("自动隐藏秒数（0 为常驻）", Config.AutoHideSeconds, v => Config.AutoHideSeconds = v);

        Group("语音");
        Choice("朗读方式", Keys(("auto", "自动朗读"), ("manual", "手动重播"), ("off", "关闭")), Config.SpeechMode, v => Config.SpeechMode = v);
        Choice("语音引擎", new[] { ("system", L10n.T("系统语音")), ("google", "Google") }, Config.SpeechEngine, v => Config.SpeechEngine = v);
        Text("语音 ID", Config.VoiceId, v => Config.VoiceId = v);

        Group("输入");
        Check("回车时翻译", Config.TriggerOnEnter, v => Config.TriggerOnEnter = v);
        Number("停顿触发秒数（0 为关闭）", Config.IdleTriggerSeconds, v => Config.IdleTriggerSeconds = v);
        Number("停顿触发最少字数", Config.IdleMinChars, v => Config.IdleMinChars = v);
        Check("检测已学表达的使用", Config.UsageDetectionEnabled, v => Config.UsageDetectionEnabled = v);
    }

    private UIElement ModelPicker()
    {
        var models = new ComboBox { IsEditable = true, ItemsSource = _models, Text = Config.Model };
        models.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => Config.Model = models.Text));
        var status = new TextBlock { Margin = new Thickness(0, 2, 0, 0) };
        var fetch = new Button { Content = L10n.T("获取模型列表"), Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(8, 0, 8, 0) };
        fetch.Click += async (_, _) =>
        {
            fetch.IsEnabled = false;
            var (ids, message) = await _coach.FetchModelsAsync();
            fetch.IsEnabled = true;
            status.Text = message;
            if (ids.Count == 0) return;
            var current = models.Text;
            _models = ids;
            models.ItemsSource = ids;
            models.Text = current;
            models.IsDropDownOpen = true;
        };
        var line = new DockPanel();
        DockPanel.SetDock(fetch, Dock.Right);
        line.Children.Add(fetch);
        line.Children.Add(models);
        return new StackPanel { Children = { line, status } };
    }

    private static IEnumerable<(string, string)> Keys(params (string Value, string Key)[] options) =>
        options.Select(o => (o.Value, L10n.T(o.Key)));

    private void Group(string key)
    {
        _group = new StackPanel();
        _panel.Children.Add(new GroupBox { Header = L10n.T(key), Content = _group, Padding = new Thickness(6), Margin = new Thickness(0, 0, 0, 10) });
    }

    private void Row(string key, UIElement control)
    {
        var label = new TextBlock { Text = L10n.T(key), Width = 180, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
        DockPanel.SetDock(label, Dock.Left);
        row.Children.Add(label);
        row.Children.Add(control);
        _group.Children.Add(row);
    }

    private void Text(string key, string value, Action<string> set)
    {
        var box = new TextBox { Text = value };
        box.TextChanged += (_, _) => set(box.Text);
        Row(key, box);
    }

    private void Number(string key, int value, Action<int> set) =>
        Text(key, value.ToString(CultureInfo.InvariantCulture), text =>
        {
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)) set(number);
        });

    private void Check(string key, bool value, Action<bool> set)
    {
        var box = new CheckBox { IsChecked = value, VerticalAlignment = VerticalAlignment.Center };
        box.Click += (_, _) => set(box.IsChecked == true);
        Row(key, box);
    }

    private void Slide(string key, double minimum, double maximum, double value, Action<double> set)
    {
        var slider = new Slider { Minimum = minimum, Maximum = maximum, Value = value };
        slider.ValueChanged += (_, e) => set(e.NewValue);
        Row(key, slider);
    }

    private void Choice(string key, IEnumerable<(string Value, string Label)> options, string current, Action<string> set)
    {
        var combo = new ComboBox();
        foreach (var (value, label) in options)
        {
            var item = new ComboBoxItem { Content = label, Tag = value };
            combo.Items.Add(item);
            if (value == current) combo.SelectedItem = item;
        }
        combo.SelectionChanged += (_, _) => set((string)((ComboBoxItem)combo.SelectedItem).Tag);
        Row(key, combo);
    }
}

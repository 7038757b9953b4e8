namespace TypeEcho.Windows;

/// <summary>App-wide notifications for settings that running parts (tray, overlay) show.</summary>
public static class AppEvents
{
    public static event Action? MenuBarDisplayChanged;
    public static event Action? OverlayEnabledToggled;
    public static event Action? UiLanguageChanged;

    public static void RaiseMenuBarDisplayChanged() => MenuBarDisplayChanged?.Invoke();
    public static void RaiseOverlayEnabledToggled() => OverlayEnabledToggled?.Invoke();
    public static void RaiseUiLanguageChanged() => UiLanguageChanged?.Invoke();
}

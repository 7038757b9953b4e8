using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Threading;

namespace TypeEcho.Windows;

/// <summary>
/// Global low-level keyboard hook that keeps the line being typed in any application and reports it
/// on Enter (when <see cref="Config.TriggerOnEnter"/>) or after <see cref="Config.IdleTriggerSeconds"/> without a key.
/// </summary>
public sealed class KeyboardCapture : IDisposable
{
    private const int WhKeyboardLl = 13, WmKeyDown = 0x0100, WmSysKeyDown = 0x0104;
    private const int VkBack = 0x08, VkReturn = 0x0D, VkShift = 0x10, VkControl = 0x11, VkMenu = 0x12;
    private const int VkCapital = 0x14, VkEscape = 0x1B, VkPacket = 0xE7;
    private const uint ToUnicodeKeepKeyboardState = 0x4;

    private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardHookData
    {
        public uint VkCode, ScanCode, Flags, Time;
        public IntPtr ExtraInfo;
    }

    [DllImport("user32.dll")] private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(IntPtr hhk);
    [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vKey);
    [DllImport("user32.dll")] private static extern short GetKeyState(int nVirtKey);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr lpdwProcessId);
    [DllImport("user32.dll")] private static extern IntPtr GetKeyboardLayout(uint idThread);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ToUnicodeEx(uint wVirtKey, uint wScanCode, byte[] lpKeyState, StringBuilder pwszBuff, int cchBuff, uint wFlags, IntPtr dwhkl);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr GetModuleHandle(string? lpModuleName);

    private readonly Action<string> _report;
    private readonly LowLevelKeyboardProc _proc; // kept in a field so the delegate outlives the hook
    private readonly IntPtr _hook;
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    private readonly DispatcherTimer _idleTimer = new();
    private readonly StringBuilder _line = new();

    /// <summary>Installs the hook; call on the UI thread. <paramref name="report"/> gets each finished line on that thread.</summary>
    public KeyboardCapture(Action<string> report)
    {
        _report = report;
        _proc = HookCallback;
        _hook = SetWindowsHookEx(WhKeyboardLl, _proc, GetModuleHandle(null), 0);
        _idleTimer.Tick += (_, _) =>
        {
            _idleTimer.Stop();
            if (_line.Length >= Config.Shared.IdleMinChars) ReportLine();
        };
    }

    private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode >= 0 && (wParam == WmKeyDown || wParam == WmSysKeyDown))
            OnKeyDown(Marshal.PtrToStructure<KeyboardHookData>(lParam));
        return CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    private void OnKeyDown(KeyboardHookData key)
    {
        switch (key.VkCode)
        {
            case VkReturn:
                if (Config.Shared.TriggerOnEnter) ReportLine();
                return;
            case VkEscape:
                _line.Clear();
                return;
            case VkBack:
                if (_line.Length > 0) _line.Length--;
                break;
            case VkPacket:
                _line.Append((char)key.ScanCode);
                break;
            default:
                if (GetAsyncKeyState(VkControl) < 0 || GetAsyncKeyState(VkMenu) < 0) return;
                _line.Append(Translate(key));
                break;
        }
        _idleTimer.Stop();
        if (Config.Shared.IdleTriggerSeconds <= 0) return;
        _idleTimer.Interval = TimeSpan.FromSeconds(Config.Shared.IdleTriggerSeconds);
        _idleTimer.Start();
    }

    private static string Translate(KeyboardHookData key)
    {
        var state = new byte[256];
        if (GetAsyncKeyState(VkShift) < 0) state[VkShift] = 0x80;
        if ((GetKeyState(VkCapital) & 1) != 0) state[VkCapital] = 0x01;
        var layout = GetKeyboardLayout(GetWindowThreadProcessId(GetForegroundWindow(), IntPtr.Zero));
        var buffer = new StringBuilder(8);
        var count = ToUnicodeEx(key.VkCode, key.ScanCode, state, buffer, buffer.Capacity, ToUnicodeKeepKeyboardState, layout);
        return count > 0 && !char.IsControl(buffer[0]) ? buffer.ToString(0, count) : "";
    }

    private void ReportLine()
    {
        _idleTimer.Stop();
        var line = _line.ToString();
        _line.Clear();
        if (line.Length > 0) _dispatcher.BeginInvoke(_report, line);
    }

    public void Dispose()
    {
        _idleTimer.Stop();
        UnhookWindowsHookEx(_hook);
    }
}

using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Threading;
using Serilog;

namespace Tordedex.Core;

/// <summary>
/// Hold-to-talk: a low-level keyboard hook on the hold key. Pressing it while idle starts a
/// recording, releasing it stops the recording. The key is not swallowed.
/// </summary>
public sealed class HoldToTalkWatcher : IDisposable
{
    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_KEYUP = 0x0101;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const int WM_SYSKEYUP = 0x0105;

    // Left/right Shift, Ctrl, Alt (Menu) and Windows keys.
    private static readonly int[] ModifierVks = { 0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5, 0x5B, 0x5C };

    private readonly RecordingController _controller;
    // Kept in a field: Windows calls it long after Start returns, and a collected delegate would
    // crash the process.
    private readonly LowLevelKeyboardProc _proc;
    private IntPtr _hook;
    private int _vk;
    private bool _held;
    private Dispatcher? _dispatcher;

    public HoldToTalkWatcher(RecordingController controller)
    {
        _controller = controller;
        _proc = HookCallback;
    }

    /// <summary>
    /// Hooks <paramref name="keyName"/> (a settings name such as "RightControl" or "F13"),
    /// replacing any earlier hook. Call on the UI thread: the hook is called on the thread that
    /// installed it, through its message loop.
    /// </summary>
    public void Start(string keyName)
    {
        Stop();
        // The settings spell "RightControl"; WPF's Key enum spells it RightCtrl.
        var key = HotkeyParser.ParseKey(keyName.Replace("Control", "Ctrl", StringComparison.OrdinalIgnoreCase));
        _vk = KeyInterop.VirtualKeyFromKey(key);
        _dispatcher = Dispatcher.CurrentDispatcher;
        _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, GetModuleHandle(null), 0);
        if (_hook == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
        Log.Information("[HOLD] Watching {Key}", keyName);
    }

    public void Stop()
    {
        _held = false;
        if (_hook == IntPtr.Zero) return;
        UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
        Log.Information("[HOLD] Stopped");
    }

    public void Dispose() => Stop();

    private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        // vkCode is the first field of KBDLLHOOKSTRUCT.
        if (nCode >= 0 && Marshal.ReadInt32(lParam) == _vk)
        {
            var message = (int)wParam;
            if (message is WM_KEYDOWN or WM_SYSKEYDOWN)
            {
                // A held key repeats its key-down; only the first one counts. With another
                // modifier down the key is part of a combination (possibly the toggle hotkey),
                // which HotkeyConflictDetector relies on the watcher to ignore.
                if (!_held && !OtherModifierDown())
                {
                    _held = true;
                    Dispatch(RecordingState.Idle);
                }
            }
            else if (message is WM_KEYUP or WM_SYSKEYUP && _held)
            {
                _held = false;
                Dispatch(RecordingState.Recording);
            }
        }
        return CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    /// <summary>
    /// Starting a recording opens the mic and reads the focused field, which can outlast the
    /// low-level hook timeout (Windows then drops the hook), so the hook only queues the toggle.
    /// </summary>
    private void Dispatch(RecordingState expected)
    {
        _dispatcher?.BeginInvoke(() =>
        {
            if (_controller.State == expected) _controller.Toggle();
        });
    }

    private bool OtherModifierDown()
    {
        foreach (var vk in ModifierVks)
        {
            if (vk == _vk) continue;
            // AltGr layouts send a synthetic Left Ctrl with every Right Alt press.
            if (vk == 0xA2 && _vk == 0xA5) continue;
            if ((GetAsyncKeyState(vk) & 0x8000) != 0) return true;
        }
        return false;
    }

    private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc callback, IntPtr hMod, uint threadId);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnhookWindowsHookEx(IntPtr hook);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hook, int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vk);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? moduleName);
}

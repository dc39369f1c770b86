// Stand-in for the NHotkey.Wpf package (namespaces NHotkey and NHotkey.Wpf), which no package
// registry here serves. It holds only the members Tordedex calls and does the real work on Windows:
// Win32 RegisterHotKey on a message-only window, WM_HOTKEY raises the handler.
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;

namespace NHotkey
{
    public class HotkeyEventArgs : EventArgs
    {
        public HotkeyEventArgs(string name) => Name = name;

        public string Name { get; }
        public bool Handled { get; set; }
    }

    public class HotkeyAlreadyRegisteredException : Exception
    {
        public HotkeyAlreadyRegisteredException(string name, Exception inner)
            : base($"Hotkey '{name}' is already registered by another application", inner) => Name = name;

        public string Name { get; }
    }
}

namespace NHotkey.Wpf
{
    public sealed class HotkeyManager
    {
        private const int WmHotkey = 0x0312;
        private const uint ModNoRepeat = 0x4000;
        private const int ErrorHotkeyAlreadyRegistered = 1409;

        public static HotkeyManager Current { get; } = new();

        private readonly Dictionary<string, (int Id, EventHandler<HotkeyEventArgs> Handler)> _byName = new();
        private HwndSource? _source;
        private int _nextId = 1;

        public void AddOrReplace(string name, Key key, ModifierKeys modifiers, EventHandler<HotkeyEventArgs> handler)
        {
            Remove(name);
            _source ??= CreateMessageWindow();
            var id = _nextId++;
            var vk = (uint)KeyInterop.VirtualKeyFromKey(key);
            if (!RegisterHotKey(_source.Handle, id, (uint)modifiers | ModNoRepeat, vk))
            {
                var error = Marshal.GetLastWin32Error();
                var inner = new System.ComponentModel.Win32Exception(error);
                if (error == ErrorHotkeyAlreadyRegistered) throw new HotkeyAlreadyRegisteredException(name, inner);
                throw inner;
            }
            _byName[name] = (id, handler);
        }

        public void Remove(string name)
        {
            if (!_byName.Remove(name, out var entry)) return;
            if (_source != null) UnregisterHotKey(_source.Handle, entry.Id);
        }

        private HwndSource CreateMessageWindow()
        {
            // HWND_MESSAGE parent: a window that only receives messages and is never shown.
            var parameters = new HwndSourceParameters("NHotkeyMessageWindow") { ParentWindow = new IntPtr(-3), WindowStyle = 0 };
            var source = new HwndSource(parameters);
            source.AddHook(WndProc);
            return source;
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg != WmHotkey) return IntPtr.Zero;
            var id = wParam.ToInt32();
            foreach (var (name, entry) in _byName)
            {
                if (entry.Id != id) continue;
                var args = new HotkeyEventArgs(name);
                entry.Handler(this, args);
                handled = args.Handled;
                break;
            }
            return IntPtr.Zero;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    }
}

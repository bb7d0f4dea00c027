using System;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;

namespace MuteApp
{
    /// <summary>
    /// A system-wide shortcut: registered with Windows for the UI thread, whose WM_HOTKEY
    /// messages arrive through ComponentDispatcher and call the action with this hot key.
    /// </summary>
    public class HotKey
    {
        private const int WM_HOTKEY = 0x0312;

        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        private readonly KeyGesture _gesture;
        private readonly Action<HotKey> _action;
        private int _id;

        public HotKey(KeyGesture gesture, Action<HotKey> action, bool register)
        {
            _gesture = gesture;
            _action = action;
            if (register)
                Register();
        }

        private bool Register()
        {
            int virtualKey = KeyInterop.VirtualKeyFromKey(_gesture.Key);
            // ModifierKeys and KeyModifier share the Alt, Ctrl, Shift and Win bits.
            KeyModifier modifiers = (KeyModifier)_gesture.Modifiers;
            _id = virtualKey + ((int)modifiers << 8);

            ComponentDispatcher.ThreadFilterMessage += ComponentDispatcher_ThreadFilterMessage;
            return RegisterHotKey(IntPtr.Zero, _id, (uint)modifiers, (uint)virtualKey);
        }

        public void Unregister()
        {
            ComponentDispatcher.ThreadFilterMessage -= ComponentDispatcher_ThreadFilterMessage;
            UnregisterHotKey(IntPtr.Zero, _id);
        }

        private void ComponentDispatcher_ThreadFilterMessage(ref MSG msg, ref bool handled)
        {
            if (!handled && msg.message == WM_HOTKEY && (int)msg.wParam == _id)
            {
                _action?.Invoke(this);
                handled = true;
            }
        }
    }
}

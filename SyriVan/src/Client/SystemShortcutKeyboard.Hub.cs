using System.Runtime.InteropServices;

namespace SyriVan.Client;

sealed partial class SystemShortcutKeyboard
{
    sealed partial class Hub
    {
        volatile bool ready;
        /// <summary>True only while the low-level keyboard hook is installed.</summary>
        internal bool Ready => ready;

        void Run()
        {
            hook = SetWindowsHookEx(13, callback, GetModuleHandle(null!), 0);
            // Without a hook the views fall back to their own key messages.
            if (hook == IntPtr.Zero) return;
            // Makes sure the thread has a message queue before Stop may post WM_QUIT to it.
            PeekMessage(out _, IntPtr.Zero, 0, 0, 0);
            lock (gate)
            {
                if (stopped) { UnhookWindowsHookEx(hook); hook = IntPtr.Zero; return; }
                threadId = GetCurrentThreadId();
                // Keys already held and toggle states seed the routing, so a press that began
                // before the hook is not taken over halfway.
                for (var key = 1; key < 255; key++)
                {
                    if (GetAsyncKeyState(key) < 0) routing.Seed(key);
                    routing.SeedToggle(key, (GetKeyState(key) & 1) != 0);
                }
            }
            ready = true;
            while (GetMessage(out var message, IntPtr.Zero, 0, 0) > 0)
            {
                TranslateMessage(ref message);
                DispatchMessage(ref message);
            }
            ready = false;
            UnhookWindowsHookEx(hook);
            hook = IntPtr.Zero;
        }

        nint Handle(int code, nint message, nint data)
        {
            if (code != 0) return CallNextHookEx(hook, code, message, data);
            var input = Marshal.PtrToStructure<KeyboardInput>(data);
            var down = (input.flags & 0x80) == 0;
            SystemShortcutKeyboard? receiver;
            ShortcutRoute route;
            bool release;
            byte[] state;
            lock (gate)
            {
                receiver = target;
                var active = receiver is not null && GetForegroundWindow() == window && Focused(view);
                // The view lost the keyboard while keys went to it: it has to let go remotely.
                release = forwarding && !active && receiver is not null;
                forwarding = active;
                route = routing.Route((int)input.key, down, active);
                state = routing.State();
            }
            if (release) receiver!.dispatch(-1, 0, false, state);
            if (route == ShortcutRoute.Forward) receiver!.dispatch((int)input.key, input.scan, down, state);
            return route == ShortcutRoute.Pass ? CallNextHookEx(hook, code, message, data) : 1;
        }

        static bool Focused(nint view)
        {
            var info = new GuiThreadInfo { size = (uint)Marshal.SizeOf<GuiThreadInfo>() };
            return GetGUIThreadInfo(0, ref info) && (info.focus == view || IsChild(view, info.focus));
        }
    }
}

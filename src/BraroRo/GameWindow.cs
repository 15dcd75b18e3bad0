using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;

namespace BraroRo
{
    // Finds and follows the game's window through user32; Windows only.
    internal sealed class GameWindow
    {
        const int QueryLimitedInformation = 0x1000, Synchronize = 0x100000, WaitTimeout = 0x102;
        const int ExtendedStyle = -20, NoActivate = 0x08000000, ToolWindow = 0x80;
        const int NoSize = 0x1, NoMove = 0x2, NoActivateWindow = 0x10;

        readonly string root;
        readonly int overlayPID = Process.GetCurrentProcess().Id;
        readonly IntPtr bootstrap;
        IntPtr window;

        public GameWindow(string root, int bootstrapPID)
        {
            this.root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            bootstrap = OpenProcess(Synchronize, false, bootstrapPID);
        }

        public int Generation { get; private set; }

        public static void SetProcessDPIAware()
        {
            SetProcessDPIAwareNative();
        }

        public static void SoftWindow(Window window)
        {
            var handle = new WindowInteropHelper(window).Handle;
            SetWindowLong(handle, ExtendedStyle, GetWindowLong(handle, ExtendedStyle) | NoActivate | ToolWindow);
        }

        public static void KeepAbove(Window window)
        {
            SetWindowPos(new WindowInteropHelper(window).Handle, new IntPtr(-1), 0, 0, 0, 0, NoSize | NoMove | NoActivateWindow);
        }

        public bool HasExited()
        {
            return bootstrap == IntPtr.Zero || WaitForSingleObject(bootstrap, 0) != WaitTimeout;
        }

        // The game's client area in screen device pixels; false when there is no game window or it is minimised.
        public bool Bounds(out Rect bounds)
        {
            bounds = Rect.Empty;
            if (!IsWindow(window))
            {
                var found = IntPtr.Zero;
                EnumWindows((handle, _) =>
                {
                    if (!IsGameWindow(handle)) return true;
                    found = handle;
                    return false;
                }, IntPtr.Zero);
                if (found == IntPtr.Zero) return false;
                window = found;
                Generation++;
            }
            NativeRect client;
            if (IsIconic(window) || !GetClientRect(window, out client)) return false;
            MapWindowPoints(window, IntPtr.Zero, ref client, 2);
            bounds = new Rect(client.Left, client.Top, client.Right - client.Left, client.Bottom - client.Top);
            return true;
        }

        bool IsGameWindow(IntPtr handle)
        {
            int pid;
            if (!IsWindowVisible(handle) || GetWindowThreadProcessId(handle, out pid) == 0 || pid == overlayPID) return false;
            var process = OpenProcess(QueryLimitedInformation, false, pid);
            if (process == IntPtr.Zero) return false;
            try
            {
                var path = new StringBuilder(1024);
                var length = path.Capacity;
                return QueryFullProcessImageName(process, 0, path, ref length)
                    && path.ToString().StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            finally
            {
                CloseHandle(process);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        struct NativeRect
        {
            public int Left, Top, Right, Bottom;
        }

        delegate bool EnumWindowsProc(IntPtr handle, IntPtr parameter);

        [DllImport("user32.dll", EntryPoint = "SetProcessDPIAware")]
        static extern bool SetProcessDPIAwareNative();

        [DllImport("user32.dll")]
        static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);

        [DllImport("user32.dll")]
        static extern bool IsWindow(IntPtr handle);

        [DllImport("user32.dll")]
        static extern bool IsWindowVisible(IntPtr handle);

        [DllImport("user32.dll")]
        static extern bool IsIconic(IntPtr handle);

        [DllImport("user32.dll")]
        static extern int GetWindowThreadProcessId(IntPtr handle, out int pid);

        [DllImport("user32.dll")]
        static extern bool GetClientRect(IntPtr handle, out NativeRect rect);

        [DllImport("user32.dll")]
        static extern int MapWindowPoints(IntPtr from, IntPtr to, ref NativeRect rect, int points);

        [DllImport("user32.dll")]
        static extern int GetWindowLong(IntPtr handle, int index);

        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr handle, int index, int value);

        [DllImport("user32.dll")]
        static extern bool SetWindowPos(IntPtr handle, IntPtr after, int x, int y, int width, int height, int flags);

        [DllImport("kernel32.dll")]
        static extern IntPtr OpenProcess(int access, bool inherit, int pid);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder path, ref int length);

        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll")]
        static extern int WaitForSingleObject(IntPtr handle, int milliseconds);
    }
}

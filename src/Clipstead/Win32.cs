using System.Runtime.InteropServices;

namespace ClipboardApp;

static class NativeMethods
{
    #region Zwischenablage/Format/Sperre

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool AddClipboardFormatListener(nint hwnd);
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RemoveClipboardFormatListener(nint hwnd);
    [DllImport("user32.dll")] public static extern nint GetClipboardOwner();
    [DllImport("user32.dll")] public static extern uint GetClipboardSequenceNumber();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern uint RegisterClipboardFormat(string name);

    [DllImport("user32.dll")]
    public static extern bool IsClipboardFormatAvailable(uint format);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool OpenClipboard(nint hwnd);
    [DllImport("user32.dll")]
    public static extern bool CloseClipboard();
    [DllImport("user32.dll")] public static extern nint GetClipboardData(uint format);
    [DllImport("kernel32.dll")] public static extern nint GlobalLock(nint h);
    [DllImport("kernel32.dll")]
    public static extern bool GlobalUnlock(nint h);
    #endregion

    #region Fenster/Taste

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);

    [DllImport("user32.dll")] public static extern nint GetForegroundWindow();
    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll")]
    public static extern bool RegisterHotKey(nint hwnd, int id, uint mods, uint vk);
    [DllImport("user32.dll")]
    public static extern bool UnregisterHotKey(nint hwnd, int id);
    /// <summary>
    /// 797 is 0x031D and 786 is 0x0312.
    /// </summary>
    public const int WmClipboardUpdate = 797;
    public const int WmHotkey = 786;
    public const uint ModAlt = 0x0001, ModControl = 0x0002, ModShift = 0x0004, ModWin = 0x0008, ModNoRepeat = 0x4000;

    /// <summary>
    /// The high bit (a negative result) means the key is currently down.
    /// </summary>
    [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int vk);
    #endregion

    #region Maus/Eingabe

    [StructLayout(LayoutKind.Sequential)]
    public struct NativePoint { public int X, Y; }

    [DllImport("user32.dll")]
    public static extern bool GetCursorPos(out NativePoint pt);

    [StructLayout(LayoutKind.Sequential)]
    public struct LastInputInfo { public uint Size; public uint Time; }

    [DllImport("user32.dll")]
    public static extern bool GetLastInputInfo(ref LastInputInfo pi);

    /// <summary>Millisekunden seit der letzten Mausbewegung/Klick/Tastendruck (0 bei Fehler)</summary>
    public static uint GetIdleTime()
    {
        // Size must be filled in before the call, otherwise GetLastInputInfo fails.
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        if (!GetLastInputInfo(ref info)) return 0;
        // Unsigned subtraction wraps, so the result stays correct when the tick counter rolls over
        // after about 49.7 days.
        return (uint)Environment.TickCount - info.Time;
    }


    [StructLayout(LayoutKind.Sequential)]
    public struct NativeInput
    {
        public uint Type;
        public InputUnion U;
    }

    /// <summary>
    /// Both members start at offset 0 to mirror the native union. Its size is that of the larger
    /// MouseInput, which the size argument to SendInput must match.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct InputUnion
    {
        [FieldOffset(0)] public KeyboardInput Ki;
        [FieldOffset(0)] public MouseInput Mi;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MouseInput
    {
        public int Dx, Dy;
        public uint MouseData, Flags, Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KeyboardInput
    {
        public ushort Vk, Scan;
        public uint Flags, Time;
        public nint ExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint SendInput(uint n, NativeInput[] inputs, int size);

    /// <summary>
    /// Type 1 marks a keyboard input. A key press needs two inputs, one without and one with the
    /// key-up flag.
    /// </summary>
    public static NativeInput BuildKeyInput(ushort vk, bool loslassen) => new()
    {
        Type = 1,
        U = new InputUnion { Ki = new KeyboardInput { Vk = vk, Flags = loslassen ? 0x0002u /*KEYEVENTF_KEYUP*/ : 0u } }
    };
    #endregion
}

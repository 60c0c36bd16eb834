/*
 * Declares the user32 and kernel32 functions the program calls, with the structs they marshal.
 * They cover clipboard change notification and clipboard data with global memory handles, global
 * hotkeys, foreground windows, key state, cursor position, idle time and synthesized key presses.
 * BuildKeyInput and GetIdleMilliseconds are the only managed helpers. The structs follow the Win32
 * INPUT, KEYBDINPUT, MOUSEINPUT, POINT and LASTINPUTINFO layouts field for field.
 */
using System.Runtime.InteropServices;
namespace App.Distribution;
internal static class NativeMethods
{
    /// <summary>
    /// These are Win32 message ids: 797 is WM_CLIPBOARDUPDATE (0x031D) and 786 is WM_HOTKEY
    /// (0x0312).
    /// </summary>
    public const int WmClipboardUpdate = 797;
    public const int WmHotkey = 786;

    /// <summary>
    /// Modifier flags for RegisterHotKey, combined with bitwise OR; for example, Control plus Shift
    /// is 6.
    /// </summary>
    public const uint ModAlt = 1u;
    public const uint ModControl = 2u;
    public const uint ModShift = 4u;
    public const uint ModWin = 8u;

    /// <summary>
    /// MOD_NOREPEAT (0x4000) stops a held key combination from sending repeated hotkey messages.
    /// </summary>
    public const uint ModNoRepeat = 16384u;

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool AddClipboardFormatListener(nint hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RemoveClipboardFormatListener(nint hwnd);

    [DllImport("user32.dll")]
    public static extern nint GetClipboardOwner();

    [DllImport("user32.dll")]
    public static extern uint GetClipboardSequenceNumber();

    [DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public static extern uint RegisterClipboardFormat(string format);

    [DllImport("user32.dll")]
    public static extern bool IsClipboardFormatAvailable(uint format);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool OpenClipboard(nint owner);

    [DllImport("user32.dll")]
    public static extern bool CloseClipboard();

    [DllImport("user32.dll")]
    public static extern nint GetClipboardData(uint format);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool EmptyClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint SetClipboardData(uint format, nint memory);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nint GlobalAlloc(uint flags, nuint bytes);

    [DllImport("kernel32.dll")]
    public static extern nint GlobalFree(nint memory);

    [DllImport("kernel32.dll")]
    public static extern nint GlobalLock(nint memory);

    [DllImport("kernel32.dll")]
    public static extern bool GlobalUnlock(nint memory);

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll")]
    public static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint virtualKey);

    [DllImport("user32.dll")]
    public static extern bool UnregisterHotKey(nint hwnd, int id);

    [DllImport("user32.dll")]
    public static extern short GetAsyncKeyState(int virtualKey);

    [DllImport("user32.dll")]
    public static extern bool GetCursorPos(out NativeMethods.NativePoint point);

    [DllImport("user32.dll")]
    public static extern bool GetLastInputInfo(ref NativeMethods.LastInputInfo info);

    /// <summary>
    /// The size argument must be the marshalled size of one NativeInput. Because of the explicit
    /// union layout, that size includes the larger mouse member.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint SendInput(uint count, NativeMethods.NativeInput[] inputs, int size);

    public static NativeMethods.NativeInput BuildKeyInput(ushort virtualKey, bool keyUp)
    {
        NativeMethods.NativeInput input;
        input = default(NativeMethods.NativeInput);
        // Type 1 is INPUT_KEYBOARD. Flag 2 is KEYEVENTF_KEYUP and 0 means key down, so one key
        // press needs a down input and an up input.
        input.Type = 1u;
        NativeMethods.NativeInputUnion data;
        data = default(NativeMethods.NativeInputUnion);
        NativeMethods.NativeKeyboardInput keyboard;
        keyboard = default(NativeMethods.NativeKeyboardInput);
        keyboard.VirtualKey = virtualKey;
        keyboard.Flags = (uint)(keyUp ? 2 : 0);
        data.Keyboard = keyboard;
        input.Data = data;
        return input;
    }

    public static uint GetIdleMilliseconds()
    {
        NativeMethods.LastInputInfo info = new NativeMethods.LastInputInfo
        {
            Size = (uint)Marshal.SizeOf<NativeMethods.LastInputInfo>()
        };
        if (!GetLastInputInfo(ref info))
        {
            // If the query fails, 0 is returned, so the failure reads as just-active input.
            return 0u;
        }
        // Both values are millisecond tick counts that wrap at 2^32, and unsigned subtraction
        // keeps the difference right across a wrap. For example, a tick of 5 after last input at
        // 4294967290 gives 11.
        return (uint)System.Environment.TickCount - info.Time;
    }

    public struct NativePoint
    {
        public int X;

        public int Y;
    }

    public struct NativeInput
    {
        public uint Type;

        public NativeMethods.NativeInputUnion Data;
    }

    public struct NativeKeyboardInput
    {
        public ushort VirtualKey;

        public ushort ScanCode;

        public uint Flags;

        public uint Time;

        public nint ExtraInfo;
    }

    public struct LastInputInfo
    {
        public uint Size;

        public uint Time;
    }

    /// <summary>
    /// Keyboard and Mouse share offset 0, as in the Win32 union, so NativeInput has the size
    /// SendInput expects.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct NativeInputUnion
    {
        [FieldOffset(0)]
        public NativeMethods.NativeKeyboardInput Keyboard;

        [FieldOffset(0)]
        public NativeMethods.NativeMouseInput Mouse;
    }

    public struct NativeMouseInput
    {
        public int DeltaX;

        public int DeltaY;

        public uint MouseData;

        public uint Flags;

        public uint Time;

        public nint ExtraInfo;
    }
}

using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Interop;
using Zwischenablage.Dienste;

namespace ClipboardApp;

/// <summary>
/// Globale Tastenkürzel über die Windows-Funktion <c>RegisterHotKey</c>. Die Meldungen
/// kommen über ein unsichtbares Nachrichtenfenster an.
/// </summary>
public sealed class HotkeyManager : IDisposable
{
    public const int ModifierAlt = 1;
    public const int HotkeyId = 11;

    private const int WM_HOTKEY = 0x0312;
    /// <summary>
    /// With HWND_MESSAGE as parent, the window is message-only. It receives WM_HOTKEY but is never
    /// shown.
    /// </summary>
    private const int HWND_MESSAGE = -3;
    /// <summary>
    /// Holding the combination down does not send repeated WM_HOTKEY messages.
    /// </summary>
    private const uint MOD_NOREPEAT = 0x4000;

    public event Action<int>? Gedrueckt;

    /// <summary>Virtuelle Schlüsselnummern der Zusatztasten (Steuerung, Umschalten, Alt, Windows),
    /// die vor dem Einfügen losgelassen werden, falls sie gerade gedrückt sind.</summary>
    private static readonly ushort[] Zusatztasten =
    {
        16, 17, 18,                  // Shift, Steuerung, Alt
        91, 92,                      // Windows links/rechts
        160, 161, 162, 163, 164, 165 // je links/rechts: Shift, Steuerung, Alt
    };

    private readonly HwndSource Quelle;
    private readonly System.Collections.Generic.List<int> Angemeldet = [];

    public HotkeyManager()
    {
        Quelle = new HwndSource(new HwndSourceParameters("ZwischenablageTasten")
        {
            ParentWindow = new IntPtr(HWND_MESSAGE),
        });
        Quelle.AddHook(Nachrichten);
    }

    /// <summary>Meldet ein Tastenkürzel an. Gibt false, wenn die Kombination
    /// schon an ein anderes Programm vergeben ist.</summary>
    public bool Register(int kennung, uint zusatz, uint taste)
    {
        // RegisterHotKey keeps an older combination under the same window and id. Unregistering
        // first leaves the id bound to the new combination only.
        NativeMethods.UnregisterHotKey(Quelle.Handle, kennung);
        var ergebnis = NativeMethods.RegisterHotKey(Quelle.Handle, kennung, MOD_NOREPEAT | zusatz, taste);
        // Each id is listed once, however often it is registered, so Dispose can unregister it.
        if (ergebnis && !Angemeldet.Contains(kennung))
        {
            Angemeldet.Add(kennung);
        }
        return ergebnis;
    }

    /// <summary>Meldet ein einzelnes Tastenkürzel ab (die anderen bleiben angemeldet).</summary>
    public void Unregister(int kennung) => NativeMethods.UnregisterHotKey(Quelle.Handle, kennung);

    public void Dispose()
    {
        foreach (var taste in Angemeldet)
        {
            NativeMethods.UnregisterHotKey(Quelle.Handle, taste);
        }
        // The ids are unregistered while the window handle still exists.
        Quelle.Dispose();
    }

    /// <summary>
    /// Holt das Zielfenster nach vorn, lässt gedrückte Zusatztasten los und sendet Strg+V.
    /// </summary>
    public static async Task SendPasteAsync(nint zielfenster)
    {
        if (zielfenster != IntPtr.Zero && NativeMethods.GetForegroundWindow() != zielfenster)
        {
            NativeMethods.SetForegroundWindow(zielfenster);
            // Dem Zielfenster kurz Zeit geben, in den Vordergrund zu kommen.
            await Task.Delay(40);
        }
        var eingaben = new System.Collections.Generic.List<NativeMethods.NativeInput>();
        // Modifiers the user still holds after the hotkey would combine with the sent Ctrl+V, for
        // example as Ctrl+Alt+V. Only keys that are currently down get a release.
        foreach (var taste in Zusatztasten)
        {
            // Nur Tasten loslassen, die gerade gedrückt sind.
            if ((NativeMethods.GetAsyncKeyState(taste) & 0x8000) != 0)
            {
                eingaben.Add(NativeMethods.BuildKeyInput(taste, true));
            }
        }
        // Strg+V drücken und wieder loslassen.
        eingaben.Add(NativeMethods.BuildKeyInput(0x11, false));  // Steuerung
        eingaben.Add(NativeMethods.BuildKeyInput(0x56, false));  // V
        eingaben.Add(NativeMethods.BuildKeyInput(0x56, true));
        eingaben.Add(NativeMethods.BuildKeyInput(0x11, true));
        var ausgaben = eingaben.ToArray();
        // A single SendInput call inserts all events in sequence, with no other input in between.
        NativeMethods.SendInput((uint)ausgaben.Length, ausgaben, Marshal.SizeOf<NativeMethods.NativeInput>());
    }

    private nint Nachrichten(nint fenster, int botschaft, nint wparam, nint lparam, ref bool behandelt)
    {
        if (botschaft == WM_HOTKEY)
        {
            behandelt = true;
            // For WM_HOTKEY, wparam is the id given to Register.
            Gedrueckt?.Invoke(wparam.ToInt32());
        }
        return IntPtr.Zero;
    }
}

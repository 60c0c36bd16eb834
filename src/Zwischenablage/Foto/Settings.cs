/*
 * Gives the photo editor typed read and write access to settings kept in the shared
 * EncryptedHistoryDb, with every key prefixed "foto.". Values are stored as text: integers in
 * invariant culture, booleans as "1"/"0", toolbar buttons as comma-separated enum numbers, and
 * shortcuts under "foto.kuerzel." plus the action's number. A missing key yields a fallback, and
 * the setters for sizes clamp their input. Static helpers turn palette text into Colors, convert
 * shortcut text to Key and ModifierKeys and back, produce display names for shortcuts, and expand
 * file-name patterns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Input;
using System.Windows.Media;
using Zwischenablage.Daten;
using Zwischenablage.Foto;

namespace ClipboardApp;

// Zugriff auf die Einstellungen des Foto-Editors: Farben, Knopfleiste,
// Lupe, Zeichenfarbe, Palette, Dateiname, Speicherordner, Meldungen
// sowie die Tastenkürzel. Alles in den gemeinsamen Einstellungen unter
// "foto." — mit Ersatzwert, falls der Schlüssel fehlt.
public sealed class Settings
{
    /// <summary>
    /// The shared store. Every read and write goes through it with the "foto." prefix, and this
    /// class caches nothing, so each getter queries the store again.
    /// </summary>
    private readonly EncryptedHistoryDb db;
/// <summary>
/// Nine comma-separated hex colors. Farben falls back to this when no list is stored and
/// GrossePalette is false.
/// </summary>
public const string DefaultPalette = "#800000,#FF0000,#FFFF00,#00FF00,#008000,#00FFFF,#0000FF,#FF00FF,#800080";
/// <summary>
/// Sixteen-color variant, used as the Farben fallback when GrossePalette is true.
/// </summary>
public const string LargePalette = "#000000,#FFFFFF,#808080,#800000,#FF0000,#FF8000,#FFFF00,#80FF00,#00FF00,#008000,#00FFFF,#0080FF,#0000FF,#8000FF,#FF00FF,#800080";
/// <summary>
/// Win32 call that GetKeyCharacter uses to ask the active keyboard layout which character a virtual
/// key produces.
/// </summary>
[DllImport("user32.dll", EntryPoint = "MapVirtualKey")]
private static extern uint MapVirtualKey(uint code, uint mapType);
// Standardmäßig eingeblendete Werkzeuge, in Standardreihenfolge.
public static readonly Werkzeug[] DefaultTools = { Werkzeug.Pen, Werkzeug.Line, Werkzeug.Arrow, Werkzeug.Frame, Werkzeug.FilledRectangle, Werkzeug.Circle, Werkzeug.Highlighter, Werkzeug.Text, Werkzeug.Pixelate, Werkzeug.Counter, Werkzeug.MoveSelection, Werkzeug.Undo, Werkzeug.Redo, Werkzeug.Copy, Werkzeug.Save, Werkzeug.Close, Werkzeug.OpenWith, Werkzeug.Pin };

public Settings(EncryptedHistoryDb database)
{
    db = database;
}

/// <summary>
/// Returns the raw stored string. Only a missing key (null) gives the fallback, so a stored empty
/// string is returned as is.
/// </summary>
private string Get(string key, string fallback)
{
    return db.GetSetting("foto." + key) ?? fallback;
}

private void Set(string key, string value)
{
    db.SetSetting("foto." + key, value);
}

/// <summary>
/// Parses with invariant culture. A missing key or text that is not a plain integer, such as "3.5"
/// or "abc", yields the fallback. The value is not range-checked here; only the setters clamp.
/// </summary>
private int Get(string key, int fallback)
{
    if (!int.TryParse(db.GetSetting("foto." + key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var result))
    {
        return fallback;
    }
    return result;
}

private void Set(string key, int value)
{
    // Invariant culture, so the stored text reads back through the integer Get on any locale.
    Set(key, value.ToString(CultureInfo.InvariantCulture));
}

/// <summary>
/// Only a missing key gives the fallback. Any stored text other than "1", including "true" or "",
/// reads as false.
/// </summary>
private bool Get(string key, bool fallback)
{
    string text = db.GetSetting("foto." + key);
    if (text == null)
    {
        return fallback;
    }
    return text == "1";
}

private void Set(string key, bool value)
{
    Set(key, value ? "1" : "0");
}

public string UiFarbe
{
    get
    {
        string text = Get("uiFarbe", "#3B6CF6");
        // A stored value equal to this one color is not returned, and the default is substituted
        // instead. The setter still stores whatever it is given.
        if (text != "#740096")
        {
            return text;
        }
        return "#3B6CF6";
    }
    set
    {
        Set("uiFarbe", value);
    }
}

public string KontrastFarbe
{
    get
    {
        string text = Get("kontrastFarbe", "#1A1E26");
        // Same substitution as UiFarbe: this exact stored value reads back as the default.
        if (text != "#270032")
        {
            return text;
        }
        return "#1A1E26";
    }
    set
    {
        Set("kontrastFarbe", value);
    }
}

public string Zeichenfarbe
{
    get => Get("zeichenfarbe", "#FF0000");
    set => Set("zeichenfarbe", value);
}

// Große Palette mit 16 Farben statt der 9 Standardfarben.
public bool GrossePalette
{
    get => Get("grossePalette", false);
    set => Set("grossePalette", value);
}

public string Farben
{
    // The fallback is chosen at read time, so toggling GrossePalette changes the palette only
    // while nothing is stored under "farben".
    get => Get("farben", GrossePalette ? LargePalette : DefaultPalette);
    set => Set("farben", value);
}

public bool HilfeZeigen
{
    get
    {
        return Get("hilfe", fallback: true);
    }
    set
    {
        Set("hilfe", value);
    }
}

public bool SeitenleistenKnopf
{
    get
    {
        return Get("seitenleistenKnopf", fallback: true);
    }
    set
    {
        Set("seitenleistenKnopf", value);
    }
}

public bool Lupe
{
    get
    {
        return Get("lupe", fallback: true);
    }
    set
    {
        Set("lupe", value);
    }
}

public bool MeldungGespeichert
{
    get
    {
        return Get("meldung", fallback: true);
    }
    set
    {
        Set("meldung", value);
    }
}

public bool MeldungAbbruch
{
    get
    {
        return Get("meldungAbbruch", fallback: true);
    }
    set
    {
        Set("meldungAbbruch", value);
    }
}

// Zeitmarken als Platzhalter (%Y %m %d %H %M %S).
public string Dateimuster
{
    get
    {
        return Get("muster", Translator.Translate("Bildschirmfoto") + "_%F_%H-%M-%S");
    }
    set
    {
        Set("muster", value);
    }
}

public string Speicherordner
{
    get
    {
        // The default is a Screenshots subfolder of the user's Pictures folder, computed on each
        // read rather than stored.
        return Get("ordner", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Screenshots"));
    }
    set
    {
        Set("ordner", value);
    }
}

public bool OrdnerFest
{
    get
    {
        return Get("ordnerFest", fallback: true);
    }
    set
    {
        Set("ordnerFest", value);
    }
}

public string Endung
{
    get
    {
        return Get("endung", ".png");
    }
    set
    {
        Set("endung", value);
    }
}

public int JpegQualitaet
{
    get
    {
        return Get("jpeg", 75);
    }
    set
    {
        // Unlike the size properties below, this setter stores the value without clamping.
        Set("jpeg", value);
    }
}

public int Staerke
{
    get
    {
        return Get("staerke", 3);
    }
    set
    {
        // The setter clamps before storing, so 0 becomes 1 and 250 becomes 100. A value already in
        // the store outside this range is still returned unclamped by the getter.
        Set("staerke", Math.Clamp(value, 1, 100));
    }
}

public int Schriftgroesse
{
    get
    {
        return Get("schrift", 18);
    }
    set
    {
        Set("schrift", Math.Clamp(value, 6, 200));
    }
}

public int ZaehlerGroesse
{
    get
    {
        return Get("zaehler", 1);
    }
    set
    {
        Set("zaehler", Math.Clamp(value, 1, 20));
    }
}

public bool ZaehlerRand
{
    get
    {
        return Get("zaehlerRand", fallback: true);
    }
    set
    {
        Set("zaehlerRand", value);
    }
}

public int PixelGroesse
{
    get
    {
        return Get("pixel", 2);
    }
    set
    {
        Set("pixel", Math.Clamp(value, 1, 50));
    }
}

public int Eckenradius
{
    get
    {
        return Get("ecken", 1);
    }
    set
    {
        Set("ecken", Math.Clamp(value, 0, 50));
    }
}

public int MarkerGroesse
{
    get
    {
        return Get("marker", 5);
    }
    set
    {
        Set("marker", Math.Clamp(value, 1, 100));
    }
}

public int Deckkraft
{
    get
    {
        return Get("deckkraft", 190);
    }
    set
    {
        // Clamped to 0–255, the range of one byte.
        Set("deckkraft", Math.Clamp(value, 0, 255));
    }
}

public bool NachKopierenSpeichern
{
    get
    {
        return Get("kopierenSpeichern", fallback: false);
    }
    set
    {
        Set("kopierenSpeichern", value);
    }
}

public bool PfadNachSpeichernKopieren
{
    get
    {
        return Get("pfadKopieren", fallback: false);
    }
    set
    {
        Set("pfadKopieren", value);
    }
}

public bool DoppelklickKopiert
{
    get
    {
        return Get("doppelklick", fallback: true);
    }
    set
    {
        Set("doppelklick", value);
    }
}

public bool FormenNummerieren
{
    get
    {
        return Get("formenNummer", fallback: false);
    }
    set
    {
        Set("formenNummer", value);
    }
}

public bool KlickKopiertFarbe
{
    get
    {
        return Get("klickFarbe", fallback: true);
    }
    set
    {
        Set("klickFarbe", value);
    }
}

public bool InVerlauf
{
    get
    {
        return Get("verlauf", fallback: true);
    }
    set
    {
        Set("verlauf", value);
    }
}

public bool AnheftenGlatt
{
    get => Get("anheftenGlatt", fallback: true);
    set => Set("anheftenGlatt", value);
}

// Eingeblendete Knöpfe.
public Werkzeug[] Knoepfe
{
    get
    {
        // Reads the raw text instead of going through Get, so only a missing key returns
        // DefaultTools. A stored empty string yields an empty array, meaning no buttons.
        string text = db.GetSetting("foto.knoepfe");
        if (text == null)
        {
            return DefaultTools;
        }
        // Each entry is parsed as a Werkzeug number, and unparsable entries become -1. Numbers
        // that are not defined members are dropped, so "0,x,2" keeps just 0 and 2 if both are
        // members. Order and duplicates are kept.
        return text.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(
            (string s) => int.TryParse(s, out var n) ? n : -1
        ).Where(
            (int n) => Enum.IsDefined(typeof(Werkzeug), n)
        ).Select(
            (int n) => (Werkzeug)n
        ).ToArray();
    }
    set
    {
        // Stored as the enum's integer values, so renumbering Werkzeug members changes which
        // buttons a saved list shows.
        Set("knoepfe", string.Join(",", value.Select((Werkzeug w) => (int)w)));
    }
}

// Vorbelegung der Tastenkürzel.
public static readonly Dictionary<Aktion, string> DefaultShortcuts =
    new Dictionary<Aktion, string>
{
    {
        Aktion.Arrow, "A"
    },
    {
        Aktion.Cancel, "Ctrl+Backspace"
    },
    {
        Aktion.Circle, "C"
    },
    {
        Aktion.Counter, ""
    },
    {
        Aktion.FinishTool, "Ctrl+Return"
    },
    {
        Aktion.Copy, "Ctrl+C"
    },
    {
        Aktion.Line, "D"
    },
    {
        Aktion.Close, "Ctrl+Q"
    },
    {
        Aktion.Accept, "Return"
    },
    {
        Aktion.Highlighter, "M"
    },
    {
        Aktion.MoveSelection, "Ctrl+M"
    },
    {
        Aktion.MoveDown, "Down"
    },
    {
        Aktion.MoveLeft, "Left"
    },
    {
        Aktion.MoveRight, "Right"
    },
    {
        Aktion.MoveUp, "Up"
    },
    {
        Aktion.OpenWith, "Ctrl+O"
    },
    {
        Aktion.Pen, "P"
    },
    {
        Aktion.Pin, ""
    },
    {
        Aktion.Pixelate, "B"
    },
    {
        Aktion.FilledRectangle, "R"
    },
    {
        Aktion.Redo, "Ctrl+Shift+Z"
    },
    {
        Aktion.GrowDown, "Shift+Down"
    },
    {
        Aktion.GrowLeft, "Shift+Left"
    },
    {
        Aktion.GrowRight, "Shift+Right"
    },
    {
        Aktion.GrowUp, "Shift+Up"
    },
    {
        Aktion.Shorter, "Ctrl+Shift+Down"
    },
    {
        Aktion.Narrower, "Ctrl+Shift+Left"
    },
    {
        Aktion.Wider, "Ctrl+Shift+Right"
    },
    {
        Aktion.Taller, "Ctrl+Shift+Up"
    },
    {
        Aktion.Save, "Ctrl+S"
    },
    {
        Aktion.Frame, "S"
    },
    {
        Aktion.SelectAll, "Ctrl+A"
    },
    {
        Aktion.Text, "T"
    },
    {
        Aktion.ToggleSidebar, "Space"
    },
    {
        Aktion.PickColor, "G"
    },
    {
        Aktion.Undo, "Ctrl+Z"
    },
    {
        Aktion.Invert, ""
    },
    {
        Aktion.Thicker, ""
    },
    {
        Aktion.Thinner, ""
    }
};

public string GetShortcut(Aktion action)
{
    // A stored shortcut always wins, even an empty one, which is how a default gets cleared. Only
    // a missing key falls back to DefaultShortcuts, and actions absent there get "".
    return db.GetSetting("foto.kuerzel." + (int)action) ?? (DefaultShortcuts.TryGetValue(action, out var value) ? value : "");
}

public void SetShortcut(Aktion action, string shortcut)
{
    Set("kuerzel." + (int)action, shortcut);
}

public Color[] GetPalette()
{
    List<Color> list = new List<Color>();
    // Entries are trimmed and parsed one by one, and invalid ones are skipped rather than failing
    // the whole palette.
    string[] array = Farben.Split(',', StringSplitOptions.RemoveEmptyEntries);
    foreach (string value in array)
    {
        if (ParseColor(value.Trim()) is Color item)
        {
            list.Add(item);
        }
    }
    // If nothing parses, for example when Farben is "" or "foo,bar", the result is a single red,
    // so callers never get an empty array.
    if (list.Count <= 0)
    {
        return new Color[] { Colors.Red };
    }
    return list.ToArray();
}

/// <summary>
/// ColorConverter accepts names like "Red" as well as "#RGB", "#RRGGBB" and "#AARRGGBB". Any
/// exception it throws becomes null.
/// </summary>
public static Color? ParseColor(string text)
{
    try
    {
        return (Color)ColorConverter.ConvertFromString(text);
    }
    catch
    {
        return null;
    }
}

public static string ToHex(Color color)
{
    // Alpha is dropped, so #80FF0000 comes back as "#FF0000". X2 pads each channel to two
    // upper-case hex digits.
    return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
}

public string FormatFileName(DateTime time)
{
    StringBuilder stringBuilder = new StringBuilder();
    string text = Dateimuster;
    for (int i = 0; i < text.Length; i++)
    {
        // A '%' as the very last character has no code after it and is copied literally.
        if (text[i] != '%' || i + 1 >= text.Length)
        {
            stringBuilder.Append(text[i]);
            continue;
        }
        // Steps past the '%' so the switch sees the code letter. The loop increment then moves
        // beyond it.
        i++;
        // Codes are case-sensitive: %M is minutes and %m is month. "%%" gives one '%', and an
        // unknown code such as "%q" is kept as "%q". Names of months and weekdays use the current
        // culture. At 14:05:09, "%H-%M-%S" gives "14-05-09".
        stringBuilder.Append(text[i] switch
        {
            'Y' => time.ToString("yyyy"),
            'y' => time.ToString("yy"),
            'm' => time.ToString("MM"),
            'd' => time.ToString("dd"),
            'H' => time.ToString("HH"),
            'M' => time.ToString("mm"),
            'S' => time.ToString("ss"),
            'F' => time.ToString("yyyy-MM-dd"),
            'T' => time.ToString("HH-mm-ss"),
            'j' => time.DayOfYear.ToString("000"),
            'B' => time.ToString("MMMM"),
            'b' => time.ToString("MMM"),
            'A' => time.ToString("dddd"),
            'a' => time.ToString("ddd"),
            '%' => "%",
            char c => "%" + c,
        });
    }
    string text2 = stringBuilder.ToString();
    // Characters not allowed in file names, such as the ':' from a pattern like "%H:%M", become
    // '-'. Path separators are among them, so a pattern cannot create subfolders.
    char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
    foreach (char oldValue in invalidFileNameChars)
    {
        text2 = text2.Replace(oldValue, '-');
    }
    // A pattern that expands to nothing or only whitespace falls back to the translated base word.
    if (!string.IsNullOrWhiteSpace(text2))
    {
        return text2;
    }
    return Translator.Translate("Bildschirmfoto");
}

/// <summary>
/// Splits on '+' and reads each part case-insensitively. Modifiers accumulate, but each key token
/// overwrites the previous one, so the last recognised key wins. Aliases such as "esc", "del" and
/// "return" are checked first; other parts go through Enum.TryParse of Key, and unrecognised ones
/// are ignored.
/// </summary>
public static (Key Taste, ModifierKeys Steuerung)? ParseHotkey(string text)
{
    if (string.IsNullOrWhiteSpace(text))
    {
        return null;
    }
    ModifierKeys modifierKeys = ModifierKeys.None;
    Key result = Key.None;
    string[] array = text.Split('+', StringSplitOptions.RemoveEmptyEntries);
    foreach (string text2 in array)
    {
        switch (text2.Trim().ToLowerInvariant())
        {
            case "ctrl":
                modifierKeys |= ModifierKeys.Control;
                continue;
            case "shift":
                modifierKeys |= ModifierKeys.Shift;
                continue;
            case "alt":
                modifierKeys |= ModifierKeys.Alt;
                continue;
            case "win":
                modifierKeys |= ModifierKeys.Windows;
                continue;
            case "backspace":
                result = Key.Back;
                continue;
            case "esc":
                result = Key.Escape;
                continue;
            case "enter":
            case "return":
                result = Key.Enter;
                continue;
            case "del":
                result = Key.Delete;
                continue;
        }
        if (Enum.TryParse<Key>(text2.Trim(), ignoreCase: true, out var result2))
        {
            result = result2;
        }
    }
    // Key.None is zero, so text with only modifiers, such as "Ctrl+Shift", returns null.
    if (result != 0)
    {
        return (Taste: result, Steuerung: modifierKeys);
    }
    return null;
}

/// <summary>
/// Modifiers are written in the fixed order Ctrl, Shift, Alt, Win, which is the same form
/// DefaultShortcuts uses.
/// </summary>
public static string FormatHotkey(Key key, ModifierKeys modifiers)
{
    StringBuilder stringBuilder = new StringBuilder();
    if (modifiers.HasFlag(ModifierKeys.Control))
    {
        stringBuilder.Append("Ctrl+");
    }
    if (modifiers.HasFlag(ModifierKeys.Shift))
    {
        stringBuilder.Append("Shift+");
    }
    if (modifiers.HasFlag(ModifierKeys.Alt))
    {
        stringBuilder.Append("Alt+");
    }
    if (modifiers.HasFlag(ModifierKeys.Windows))
    {
        stringBuilder.Append("Win+");
    }
    // Back and Enter are spelled "Backspace" and "Return", and ParseHotkey maps both back, so the
    // output round-trips.
    stringBuilder.Append(key switch
    {
        Key.Back => "Backspace",
        Key.Enter => "Return",
        _ => key.ToString(),
    });
    return stringBuilder.ToString();
}

// Zeichen einer virtuellen Taste im aktuellen Tastaturlayout.
private static string GetKeyCharacter(uint virtualKey, string fallback)
{
    // Map type 2 asks for the character, and the mask keeps only the low 15 bits before the cast.
    // Results below a space, including 0 when the key has no character, use the fallback.
    char c = (char)(MapVirtualKey(virtualKey, 2u) & 0x7FFF);
    if (c >= ' ')
    {
        return c.ToString();
    }
    return fallback;
}

/// <summary>
/// Turns stored text such as "Ctrl+Shift+D5" into the translated names for Ctrl and Shift plus "5",
/// joined with " + ". Matching is case-sensitive, so it expects the spelling FormatHotkey produces;
/// unknown names pass through unchanged.
/// </summary>
public static string FormatKeyNames(string hotkey)
{
    if (string.IsNullOrEmpty(hotkey))
    {
        // Null or empty means no shortcut, shown as an en dash.
        return "–";
    }
    // OEM keys are shown as the character the current layout prints for them, with a fixed
    // fallback when the layout has none. "NumPad4" becomes the translated "Num" followed by " 4".
    return string.Join(" + ", from part in hotkey.Split('+', StringSplitOptions.RemoveEmptyEntries)
        select part.Trim() switch
        {
            "Ctrl" => Translator.Translate("Strg"),
            "Shift" => Translator.Translate("Umschalt"),
            "Alt" => "Alt",
            "Win" => "Win",
            "Space" => Translator.Translate("Leertaste"),
            "Return" => "Enter",
            "Backspace" => Translator.Translate("Rücktaste"),
            "Escape" => "Esc",
            "Delete" => Translator.Translate("Entf"),
            "Insert" => Translator.Translate("Einfg"),
            "Pause" => "Pause",
            "Snapshot" => Translator.Translate("Druck"),
            "PrintScreen" => Translator.Translate("Druck"),
            "Scroll" => Translator.Translate("Rollen"),
            "Up" => "↑",
            "Down" => "↓",
            "Left" => "←",
            "Right" => "→",
            "OemPlus" => GetKeyCharacter(187, "+"),
            "OemMinus" => GetKeyCharacter(189, "-"),
            "OemComma" => GetKeyCharacter(188, ","),
            "OemPeriod" => GetKeyCharacter(190, "."),
            "Oem5" => GetKeyCharacter(220, "^"),
            "OemPipe" => GetKeyCharacter(220, "^"),
            var name when name.Length == 2 && name[0] == 'D' && char.IsDigit(name[1]) => name[1].ToString(),
            var name when name.StartsWith("NumPad") => Translator.Translate("Num") + " " + name.Substring(6),
            var name => name,
        });
}
}

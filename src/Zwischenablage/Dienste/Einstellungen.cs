/*
 * Maps named settings to string key/value pairs through EncryptedHistoryDb GetSetting and
 * SetSetting. There is no cache, so every getter reads the database again and every setter writes
 * at once. Missing or unparsable values fall back to a per-setting default. Numbers are written
 * and read with the invariant culture so they round-trip regardless of the user's locale.
 */
using Zwischenablage.Daten;

namespace ClipboardApp;

/// <summary>
/// Zugriff auf die Einstellungen, gespeichert als Schlüssel/Wert-Paare in der Datenbank.
/// </summary>
public sealed class Settings2
{
    private readonly EncryptedHistoryDb Tabelle;

    public Settings2(EncryptedHistoryDb Tabelle)
    {
        this.Tabelle = Tabelle;
    }

    /// <summary>
    /// The default applies only when GetSetting returns null; a stored empty string is returned as
    /// is.
    /// </summary>
    private string Lesen(string Schluessel, string Vorgabe) =>
        Tabelle.GetSetting(Schluessel) ?? Vorgabe;

    /// <summary>
    /// Text that is not an invariant integer yields the default, for example "abc" under halte.wert
    /// reads as 30.
    /// </summary>
    private int Lesen(string Schluessel, int Vorgabe) =>
        int.TryParse(Tabelle.GetSetting(Schluessel), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var Wert)
            ? Wert
            : Vorgabe;

    public string HalteModus
    {
        get => Lesen("halte.modus", "immer");
        set => Tabelle.SetSetting("halte.modus", value);
    }

    public int HalteWert
    {
        get => Lesen("halte.wert", 30);
        set => Tabelle.SetSetting("halte.wert", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    public bool BilderLoeschen
    {
        // Booleans are stored as "1" or "0"; any other integer such as 2 reads as false, and
        // unparsable text falls back to the default.
        get => Lesen("bilder.loeschen", 0) == 1;
        set => Tabelle.SetSetting("bilder.loeschen", value ? "1" : "0");
    }

    public int BilderTage
    {
        get => Lesen("bilder.tage", 14);
        set => Tabelle.SetSetting("bilder.tage", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    public Position Position
    {
        get
        {
            // An empty default makes both branches below miss, ending at Position.Right.
            var Wert = Lesen("position", "");
            // Enum.IsDefined rejects integers with no Position member, for example 99, which then
            // fall to the name switch and end as Right.
            if (int.TryParse(Wert, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var Zahl) &&
                Enum.IsDefined(typeof(Position), Zahl))
            {
                return (Position)Zahl;
            }
            // German names are only read here; the setter always writes the integer form.
            return Wert switch
            {
                "Rechts" => Position.Right,
                "Links" => Position.Left,
                "Oben" => Position.Top,
                "Unten" => Position.Bottom,
                "Maus" => Position.Mouse,
                "Fest" => Position.Fixed,
                _ => Position.Right,
            };
        }
        set => Tabelle.SetSetting("position", ((int)value).ToString(
            System.Globalization.CultureInfo.InvariantCulture));
    }

    public int FestX
    {
        // Without a stored value both fixed coordinates read as int.MinValue, which no ordinary
        // stored coordinate such as 0 produces.
        get => Lesen("fest.x", int.MinValue);
        set => Tabelle.SetSetting("fest.x", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    public int FestY
    {
        get => Lesen("fest.y", int.MinValue);
        set => Tabelle.SetSetting("fest.y", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    public int LaengeWaagrecht
    {
        // Defaults are 2000 for the horizontal length and 0 for the vertical and free sizes.
        get => Lesen("leiste.breite", 2000);
        set => Tabelle.SetSetting("leiste.breite", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    public int LaengeSenkrecht
    {
        get => Lesen("leiste.hoehe", 0);
        set => Tabelle.SetSetting("leiste.hoehe", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    public int FreiBreite
    {
        get => Lesen("leiste.freiBreite", 0);
        set => Tabelle.SetSetting("leiste.freiBreite", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    public int FreiHoehe
    {
        get => Lesen("leiste.freiHoehe", 0);
        set => Tabelle.SetSetting("leiste.freiHoehe", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    public bool Ton
    {
        // Default 1 makes sound on until a "0" is stored.
        get => Lesen("ton", 1) == 1;
        set => Tabelle.SetSetting("ton", value ? "1" : "0");
    }

    public bool SperreMitWindows
    {
        // Defaults to on when nothing is stored, like Ton.
        get => Lesen("sperre.windows", 1) == 1;
        set => Tabelle.SetSetting("sperre.windows", value ? "1" : "0");
    }

    public int SperreMinuten
    {
        get => Lesen("sperre.minuten", 0);
        set => Tabelle.SetSetting("sperre.minuten", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
}

/*
 * Holds one clipboard history entry for display. Its identity and content data are fixed at
 * creation, and it derives its label texts on every read. Setting the pin, lock or number raises
 * PropertyChanged so bound views refresh. Unterzeile also depends on the clock, so
 * RaiseSubtitleChanged must be called to refresh it.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using Zwischenablage.Dienste;

namespace Zwischenablage.Daten;

/// <summary>
/// Ein Eintrag des Zwischenablage-Verlaufs (ein Text, ein Link, eine Datei-Liste oder
/// ein Bild), als Zeile an den Leisten.
/// </summary>
public sealed class Eintrag : INotifyPropertyChanged
{
    private bool angeheftet;
    private bool gesperrt;
    private int nummer;

    public long Id { get; init; }

    public DateTime Zeit { get; set; }
    public ClipboardContentKind Art { get; init; }

    public string Kurztext { get; init; } = "";

    public string Quelle { get; init; } = "";
    public long Groesse { get; init; }
    public int BildBreite { get; init; }
    public int BildHoehe { get; init; }

    public BitmapSource? Vorschau { get; set; }

    public bool Angeheftet
    {
        get => angeheftet;
        set { angeheftet = value; Benachrichtige(); }
    }

    public bool Gesperrt
    {
        get => gesperrt;
        set { gesperrt = value; Benachrichtige(); }
    }

    public int Nummer
    {
        get => nummer;
        // NummerText is derived from nummer, so it is announced as well, or its binding would keep
        // the old digit.
        set { nummer = value; Benachrichtige(); Benachrichtige(nameof(NummerText)); }
    }

    /// <summary>Nur falls eine Nummer von 1 bis 10 vergeben ist; 10 wird als 0 angezeigt.</summary>
    public string NummerText => nummer is < 1 or > 10 ? "" : (nummer % 10).ToString();

    /// <summary>
    /// Images show their pixel size instead of text, for example 800 and 600 give the German
    /// pattern "Bild 800 × 600" before translation.
    /// </summary>
    public string Titel => Art == ClipboardContentKind.Image
        ? global::ClipboardApp.Translator.FormatText("Bild {0} × {1}", new object[] { BildBreite, BildHoehe })
        : Kurztext;

    /// <summary>
    /// Text counts as a link when Kurztext starts with "http" in any letter case, which also covers
    /// "https"; all other text gets "T", and images get no marker.
    /// </summary>
    public string Kennzeichen => Art switch
    {
        ClipboardContentKind.Image => "",
        ClipboardContentKind.Files => "D",
        _ => Kurztext.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? "L" : "T",
    };

    public string QuelleAnzeige => global::ClipboardApp.Translator.Translate(Quelle);

    /// <summary>
    /// A pinned entry shows only its source, while others append an age from RelativeTime. That age
    /// changes without any setter running.
    /// </summary>
    public string Unterzeile => Angeheftet
        ? global::ClipboardApp.Translator.FormatText("Angeheftet · {0}", new object[] { QuelleAnzeige })
        : QuelleAnzeige + " · " + global::ClipboardApp.RelativeTime.FormatRelative(Zeit);

    public void RaiseSubtitleChanged() => Benachrichtige(nameof(Unterzeile));

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName supplies the calling property's name when no name is passed, as in the
    /// Angeheftet and Gesperrt setters.
    /// </summary>
    private void Benachrichtige([CallerMemberName] string? n = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}

/*
 * Provides a multi-format clipboard content holder, an exception without a message, and a
 * formatter that turns a past local time into a short, translated age text.
 */
namespace ClipboardApp;

/// <summary>
/// Inhalt der Zwischenablage in mehreren Darstellungsformen.
/// </summary>
public sealed class ClipboardPayload
{
    public string Text { get; init; }
    public string Html { get; init; }
    public string Rtf { get; init; }
    public byte[] Png { get; init; }
    public string[] Dateien { get; init; }
}

/// <summary>
/// Kurze Form einer Zeitangabe relativ zu jetzt; ab einer Woche das Datum.
/// </summary>
public static class RelativeTime
{
    public static string FormatRelative(DateTime Moment)
    {
        // A moment in the future gives a negative span and lands in the seconds branch.
        var Abstand = DateTime.Now - Moment;

        if (Abstand.TotalSeconds < 60)
        {
            // Math.Max turns 0 s, or a negative span, into "1 s", so the text never reads "0 s".
            return Translator.FormatText("vor {0} s", new object[] { Math.Max(1, (int)Abstand.TotalSeconds) });
        }
        if (Abstand.TotalMinutes < 60)
        {
            // Values are truncated, not rounded: 59.9 minutes shows as 59 min.
            return Translator.FormatText("vor {0} min", new object[] { (int)Abstand.TotalMinutes });
        }
        if (Abstand.TotalHours < 24)
        {
            return Translator.FormatText("vor {0} h", new object[] { (int)Abstand.TotalHours });
        }
        if (Abstand.TotalDays < 7)
        {
            return Translator.FormatText("vor {0} Tg.", new object[] { (int)Abstand.TotalDays });
        }
        // The date pattern itself goes through Translate, so each language can set its own date
        // format.
        return Moment.ToString(Translator.Translate("dd.MM.yyyy"));
    }
}

public sealed class ClipboardException : Exception
{
    public ClipboardException() { }
}

using ClipboardApp;
using Zwischenablage.Daten;
using Xunit;

namespace Clipstead.Tests;

public class ProgrammTests
{
    [Fact]
    public void LogErrorSchreibtProtokollUndAbsturzberichtAusserFuerKuerzel()
    {
        // Each test gets a fresh folder, so earlier crash reports do not count.
        Logger.Ordner = Hilfe.Ordner();

        // Errors in the context "Kuerzel" are logged but produce no crash report.
        Logger.LogError("Kuerzel", new InvalidOperationException("Alt+V ist vergeben."));
        Assert.Empty(Directory.GetFiles(Logger.Ordner, "absturz-*"));

        Logger.LogError("Ablegen", new InvalidOperationException("kaputt"));
        // Both errors go to fehler.log as "context: type: message".
        var protokoll = File.ReadAllText(Path.Combine(Logger.Ordner, "fehler.log"));
        Assert.Contains("Kuerzel: InvalidOperationException: Alt+V ist vergeben.", protokoll);
        Assert.Contains("Ablegen: InvalidOperationException: kaputt", protokoll);
        var bericht = File.ReadAllText(Assert.Single(Directory.GetFiles(Logger.Ordner, "absturz-*")));
        // A report starts with the context on its own line, followed by the version and the full
        // exception.
        Assert.StartsWith("Ablegen\n", bericht);
        Assert.Contains("Clipstead " + typeof(CrashReporter).Assembly.GetName().Version, bericht);
        Assert.Contains("System.InvalidOperationException: kaputt", bericht);
    }

    [Fact]
    public void TranslatorFolgtDerGespeichertenWahl()
    {
        // A fresh folder means no saved choice, so Auto is selected.
        Translator.Ordner = Hilfe.Ordner();
        Assert.Equal(Translator.LanguageAuto, Translator.SelectedLanguage);

        Translator.SaveLanguage(Translator.LanguageEnglish);
        Translator.ApplySavedLanguage();
        Assert.Equal(Translator.LanguageEnglish, Translator.SelectedLanguage);
        Assert.Equal("Screenshot canceled", Translator.Translate("Bildschirmfoto abgebrochen"));
        Assert.Equal("Image 3 × 2", Translator.FormatText("Bild {0} × {1}", 3, 2));
        Assert.Equal("Files", Translator.Translate("Dateien"));
        // A text without a translation comes back unchanged.
        Assert.Equal("Gibt es nicht", Translator.Translate("Gibt es nicht"));

        Translator.SaveLanguage(Translator.LanguageGerman);
        Translator.ApplySavedLanguage();
        Assert.Equal("Bild 3 × 2", Translator.FormatText("Bild {0} × {1}", 3, 2));

        Translator.SaveLanguage(Translator.LanguageAuto);
        Assert.Equal(Translator.LanguageAuto, Translator.SelectedLanguage);
    }

    [Fact]
    public void RelativeTimeZeigtAbstandUndAbEinerWocheDasDatum()
    {
        Translator.ApplyLanguage(Translator.LanguageGerman);
        var jetzt = DateTime.Now;

        // A moment ago shows as "1 s", not "0 s". Elapsed time is truncated: 5.5 min shows 5, 3.2
        // h shows 3, 6.5 days show 6. From a week on, the date shows as dd.MM.yyyy.
        Assert.Equal("vor 1 s", RelativeTime.FormatRelative(jetzt));
        Assert.Equal("vor 5 min", RelativeTime.FormatRelative(jetzt.AddMinutes(-5.5)));
        Assert.Equal("vor 3 h", RelativeTime.FormatRelative(jetzt.AddHours(-3.2)));
        Assert.Equal("vor 6 Tg.", RelativeTime.FormatRelative(jetzt.AddDays(-6.5)));
        Assert.Equal("04.03.2020", RelativeTime.FormatRelative(new DateTime(2020, 3, 4, 12, 0, 0)));
    }

    [Fact]
    public void EintragZeigtTextBildUndDateiliste()
    {
        Translator.ApplyLanguage(Translator.LanguageGerman);
        var text = new Eintrag { Art = ClipboardContentKind.Text, Kurztext = "Hallo", Quelle = "Editor", Zeit = DateTime.Now.AddMinutes(-2.5) };
        // Text starting with HTTPS, in any case, is marked "L" as a link.
        var link = new Eintrag { Art = ClipboardContentKind.Text, Kurztext = "HTTPS://example.org" };
        // The title of an image comes from its size, not from Kurztext. A pinned entry shows
        // "Angeheftet" before its source.
        var bild = new Eintrag { Art = ClipboardContentKind.Image, Kurztext = "alt", BildBreite = 640, BildHoehe = 480, Quelle = "Paint", Angeheftet = true };
        var dateien = new Eintrag { Art = ClipboardContentKind.Files, Kurztext = "a.txt, b.txt" };

        Assert.Equal(["Hallo", "HTTPS://example.org", "Bild 640 × 480", "a.txt, b.txt"], new[] { text, link, bild, dateien }.Select(e => e.Titel));
        Assert.Equal(["T", "L", "", "D"], new[] { text, link, bild, dateien }.Select(e => e.Kennzeichen));
        Assert.Equal("Editor · vor 2 min", text.Unterzeile);
        Assert.Equal("Angeheftet · Paint", bild.Unterzeile);

        // Numbers 1 to 9 show as the digit and 10 shows "0". No number or 11 and above shows
        // nothing.
        Assert.Equal("", text.NummerText);
        text.Nummer = 3;
        Assert.Equal("3", text.NummerText);
        text.Nummer = 10;
        Assert.Equal("0", text.NummerText);
        text.Nummer = 11;
        Assert.Equal("", text.NummerText);
    }
}

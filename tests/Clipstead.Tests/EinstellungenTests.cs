using ClipboardApp;
using Zwischenablage.Daten;
using Zwischenablage.Foto;
using Xunit;

namespace Clipstead.Tests;

public class EinstellungenTests
{
    [Fact]
    public void Settings2HatVorgabenUndLiestDieAltenPositionswoerter()
    {
        using var tresor = Hilfe.NeuerTresor();
        var einstellungen = new Settings2(tresor);

        // These are the values read when nothing is stored yet.
        Assert.Equal(("immer", 30, false, 14), (einstellungen.HalteModus, einstellungen.HalteWert, einstellungen.BilderLoeschen, einstellungen.BilderTage));
        Assert.Equal((int.MinValue, 2000, 0, true, true, 0), (einstellungen.FestX, einstellungen.LaengeWaagrecht, einstellungen.LaengeSenkrecht,
            einstellungen.Ton, einstellungen.SperreMitWindows, einstellungen.SperreMinuten));
        Assert.Equal(Position.Right, einstellungen.Position);

        var alt = new Dictionary<string, Position>
        {
            ["Rechts"] = Position.Right, ["Links"] = Position.Left, ["Oben"] = Position.Top,
            ["Unten"] = Position.Bottom, ["Maus"] = Position.Mouse, ["Fest"] = Position.Fixed,
            ["99"] = Position.Right,
        };
        // The old German words are still understood. "99" is neither a defined number nor a word,
        // so it gives Right.
        foreach (var (wort, position) in alt)
        {
            tresor.SetSetting("position", wort);
            Assert.Equal(position, einstellungen.Position);
        }

        einstellungen.Position = Position.Mouse;
        // The setter writes the enum number, not a word.
        Assert.Equal("4", tresor.GetSetting("position"));
        Assert.Equal(Position.Mouse, einstellungen.Position);
    }

    [Fact]
    public void FormatFileNameSetztPlatzhalterEin()
    {
        Translator.ApplyLanguage(Translator.LanguageGerman);
        using var tresor = Hilfe.NeuerTresor();
        var settings = new Settings(tresor);
        var zeit = new DateTime(2026, 2, 3, 4, 5, 6);

        Assert.Equal("Bildschirmfoto_2026-02-03_04-05-06", settings.FormatFileName(zeit));

        // %y gives a two-digit year, %j a three-digit day of year (3 February is 034), %T the time
        // with dashes, and %% a single %. An unknown %q stays as written.
        settings.Dateimuster = "%Y%m%d_%H%M%S_%y_%j_%T_%%_%q";
        Assert.Equal("20260203_040506_26_034_04-05-06_%_%q", settings.FormatFileName(zeit));

        settings.Dateimuster = "Ordner/Bild%";
        // A slash becomes a dash, so the name cannot point into a folder. A trailing single % is
        // kept.
        Assert.Equal("Ordner-Bild%", settings.FormatFileName(zeit));

        settings.Dateimuster = " ";
        // A blank pattern falls back to the default name in the current language.
        Assert.Equal("Bildschirmfoto", settings.FormatFileName(zeit));
    }

    [Fact]
    public void KnoepfeUndTastenkuerzelBleibenGespeichert()
    {
        using var tresor = Hilfe.NeuerTresor();
        var settings = new Settings(tresor);

        Assert.Equal(Settings.DefaultTools, settings.Knoepfe);
        settings.Knoepfe = [Werkzeug.Save, Werkzeug.Pen, Werkzeug.Accept];
        Assert.Equal([Werkzeug.Save, Werkzeug.Pen, Werkzeug.Accept], new Settings(tresor).Knoepfe);
        // Unknown numbers (99, -2) and non-numbers (x) are skipped. The others keep their order: 1
        // is Line, 11 is Close.
        tresor.SetSetting("foto.knoepfe", "1,99,x,-2,11");
        Assert.Equal([Werkzeug.Line, Werkzeug.Close], settings.Knoepfe);

        Assert.Equal("Ctrl+S", settings.GetShortcut(Aktion.Save));
        // Pin has no default shortcut.
        Assert.Equal("", settings.GetShortcut(Aktion.Pin));
        settings.SetShortcut(Aktion.Save, "Ctrl+Shift+S");
        // An empty string clears a shortcut. Actions not set keep their defaults, for example
        // Copy.
        settings.SetShortcut(Aktion.Pen, "");
        Assert.Equal("Ctrl+Shift+S", settings.GetShortcut(Aktion.Save));
        Assert.Equal("", settings.GetShortcut(Aktion.Pen));
        Assert.Equal("Ctrl+C", settings.GetShortcut(Aktion.Copy));
    }

    [Fact]
    public void MenuLabelsKenntJedesWerkzeug()
    {
        // Every Werkzeug member needs an entry in ToolLabels. A new member without one fails here.
        Assert.All(Enum.GetValues<Werkzeug>(), werkzeug => Assert.False(string.IsNullOrEmpty(MenuLabels.ToolLabels[werkzeug])));
    }
}

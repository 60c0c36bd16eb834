using System.Text;
using ClipboardApp;
using Zwischenablage.Daten;
using Xunit;

namespace Clipstead.Tests;

public class TresorTests
{
    /// <summary>
    /// A fixed start time plus minute offsets makes the order and times in each test predictable.
    /// </summary>
    private static readonly DateTime Anfang = new(2026, 12, 1, 9, 0, 0);

    private static long Text(EncryptedHistoryDb tresor, string text, int minute) =>
        tresor.InsertEntry(new ClipboardPayload { Text = text }, ClipboardContentKind.Text, "Editor", null, 0, 0, Anfang.AddMinutes(minute)).Id;

    /// <summary>
    /// Entries come back newest first, as their Kurztext.
    /// </summary>
    private static List<string> Liste(EncryptedHistoryDb tresor, Filter filter = Filter.All, string suche = "", int ab = 0, int anzahl = 100) =>
        tresor.QueryEntries(filter, suche, ab, anzahl).Select(e => e.Kurztext).ToList();

    [Fact]
    public void NurDasRichtigeKennwortOeffnetDenVerschluesseltenVerlauf()
    {
        var tresor = Hilfe.NeuerTresor();
        Text(tresor, "Geheimer Zettel", 0);
        tresor.SetSetting("lizenz.schluessel", "CLST-GEHEIM");
        tresor.Dispose();
        Assert.False(tresor.Offen);
        var inhalt = File.ReadAllBytes(tresor.Pfad);
        // Neither entry text nor settings appear as UTF-8 in the closed file.
        Assert.Equal(-1, Encoding.UTF8.GetString(inhalt).IndexOf("Geheimer", StringComparison.Ordinal));
        Assert.Equal(-1, Encoding.UTF8.GetString(inhalt).IndexOf("CLST-GEHEIM", StringComparison.Ordinal));

        // A wrong password throws and leaves the vault closed. The same object can then be
        // unlocked with the right one.
        Assert.Throws<WrongPasswordException>(() => tresor.Unlock("Winter-Regen-2026"));
        Assert.False(tresor.Offen);
        tresor.Unlock(Hilfe.Kennwort);
        Assert.Equal(["Geheimer Zettel"], Liste(tresor));
        tresor.Dispose();

        // A missing file throws instead of creating a new vault.
        Assert.Throws<FileNotFoundException>(() => new EncryptedHistoryDb(tresor.Pfad + ".fehlt").Unlock(Hilfe.Kennwort));
    }

    [Fact]
    public void NachKennwortAendernOeffnetNurNochDasNeue()
    {
        var tresor = Hilfe.NeuerTresor();
        Text(tresor, "Zettel", 0);
        tresor.ChangePassword("Herbst-Nebel-2027");
        tresor.Dispose();

        // After ChangePassword only the new password opens the file.
        Assert.Throws<WrongPasswordException>(() => tresor.Unlock(Hilfe.Kennwort));
        tresor.Unlock("Herbst-Nebel-2027");
        Assert.Equal(["Zettel"], Liste(tresor));
        tresor.Dispose();
    }

    [Fact]
    public void EinZweitesClipsteadBekommtDenOffenenVerlaufNicht()
    {
        using var erster = Hilfe.NeuerTresor();
        using var zweiter = new EncryptedHistoryDb(erster.Pfad);

        // While one instance has the file open, a second one gets DatabaseBusyException and stays
        // closed. Once the first is disposed, it can open.
        Assert.Throws<DatabaseBusyException>(() => zweiter.Unlock(Hilfe.Kennwort));
        Assert.False(zweiter.Offen);
        erster.Dispose();
        zweiter.Unlock(Hilfe.Kennwort);
        Assert.True(zweiter.Offen);
    }

    [Fact]
    public void GleicherInhaltRuecktNachObenStattNeuZuKommen()
    {
        using var tresor = Hilfe.NeuerTresor();
        var erster = tresor.InsertEntry(new ClipboardPayload { Text = "eins" }, ClipboardContentKind.Text, "A", null, 0, 0, Anfang);
        Text(tresor, "zwei", 1);
        // The same content from another source returns the existing id with Neu false. It moves to
        // the top with the new time, and the count stays 2.
        var wieder = tresor.InsertEntry(new ClipboardPayload { Text = "eins" }, ClipboardContentKind.Text, "B", null, 0, 0, Anfang.AddMinutes(2));

        Assert.True(erster.Neu);
        Assert.Equal((erster.Id, false), wieder);
        Assert.Equal(["eins", "zwei"], Liste(tresor));
        Assert.Equal(Anfang.AddMinutes(2), tresor.QueryEntries(Filter.All, "", 0, 1)[0].Zeit);
        Assert.Equal(2, tresor.CountEntries());
    }

    [Fact]
    public void FilterSucheUndSeitenWaehlenAus()
    {
        using var tresor = Hilfe.NeuerTresor();
        Text(tresor, "Hallo Welt", 0);
        Text(tresor, "Äpfel und Birnen", 1);
        tresor.InsertEntry(new ClipboardPayload { Png = [1, 2, 3] }, ClipboardContentKind.Image, "Paint", null, 4, 3, Anfang.AddMinutes(2));
        tresor.InsertEntry(new ClipboardPayload { Dateien = [Path.Combine("ordner", "welt.txt")] }, ClipboardContentKind.Files, "Explorer", null, 0, 0, Anfang.AddMinutes(3));

        Assert.Equal(4, Liste(tresor).Count);
        Assert.Equal([ClipboardContentKind.Image], tresor.QueryEntries(Filter.Images, "", 0, 10).Select(e => e.Art));
        Assert.Equal(["Äpfel und Birnen", "Hallo Welt"], Liste(tresor, Filter.Text));
        // For files, Kurztext holds the file name without its folder.
        Assert.Equal(["welt.txt"], Liste(tresor, Filter.Files));

        // Search ignores case, including umlauts ("äPFEL" finds "Äpfel"), and also matches file
        // names.
        Assert.Equal(["welt.txt", "Hallo Welt"], Liste(tresor, suche: "WELT"));
        Assert.Equal(["Äpfel und Birnen"], Liste(tresor, suche: "äPFEL"));
        Assert.Equal(["Hallo Welt"], Liste(tresor, Filter.Text, "welt"));
        Assert.Empty(Liste(tresor, suche: "Kirschen"));

        // ab skips the newest entries and anzahl limits the count. Of four entries, skipping 2
        // leaves the two oldest.
        Assert.Equal(["Äpfel und Birnen", "Hallo Welt"], Liste(tresor, ab: 2, anzahl: 5));
        Assert.Equal(["Äpfel und Birnen"], Liste(tresor, ab: 2, anzahl: 1));
    }

    [Fact]
    public void EintraegeKommenSoZurueckWieSieAbgelegtWurden()
    {
        using var tresor = Hilfe.NeuerTresor();
        var abgelegt = new ClipboardPayload { Text = "Zeile 1\r\n\tZeile 2", Html = "<b>Zeile</b>", Rtf = @"{\rtf1 Zeile}", Png = [9, 8, 7] };
        var id = tresor.InsertEntry(abgelegt, ClipboardContentKind.Image, "Browser", null, 300, 200, Anfang).Id;
        var dateien = tresor.InsertEntry(new ClipboardPayload { Dateien = ["/a/eins.txt", "/b/zwei.png"] }, ClipboardContentKind.Files, "Explorer", null, 0, 0, Anfang).Id;
        var lang = Text(tresor, new string('x', 500), 1);

        var inhalt = tresor.GetEntry(id);
        Assert.Equal((abgelegt.Text, abgelegt.Html, abgelegt.Rtf), (inhalt.Text, inhalt.Html, inhalt.Rtf));
        Assert.Equal(abgelegt.Png, inhalt.Png);
        // Dateien stays null when no file list was stored.
        Assert.Null(inhalt.Dateien);
        Assert.Equal(["/a/eins.txt", "/b/zwei.png"], tresor.GetEntry(dateien).Dateien);

        var eintraege = tresor.QueryEntries(Filter.All, "", 0, 10).ToDictionary(e => e.Id);
        var bild = eintraege[id];
        Assert.Equal((ClipboardContentKind.Image, "Browser", Anfang, 300, 200, false), (bild.Art, bild.Quelle, bild.Zeit, bild.BildBreite, bild.BildHoehe, bild.Angeheftet));
        // The line break and the tab collapse into one space in Kurztext.
        Assert.Equal("Zeile 1 Zeile 2", bild.Kurztext);
        // Groesse adds the lengths of all parts: Text 17 (including \r\n and \t), Html 12, Rtf 13
        // and 3 PNG bytes, giving 45.
        Assert.Equal(17 + 12 + 13 + 3, bild.Groesse);
        Assert.Equal("eins.txt, zwei.png", eintraege[dateien].Kurztext);
        // Kurztext is cut to 200 characters plus "…". Here 500 characters become 201.
        Assert.Equal(new string('x', 200) + "…", eintraege[lang].Kurztext);
    }

    [Fact]
    public void NachObenAnheftenLoeschenUndBearbeitenAendernDenVerlauf()
    {
        using var tresor = Hilfe.NeuerTresor();
        var alt = tresor.InsertEntry(new ClipboardPayload { Text = "alt", Html = "<i>alt</i>" }, ClipboardContentKind.Text, "Editor", null, 0, 0, Anfang).Id;
        var weg = Text(tresor, "weg", 1);
        Text(tresor, "neu", 2);

        tresor.MoveToTop(alt);
        Assert.Equal(["alt", "neu", "weg"], Liste(tresor));

        tresor.SetPinned(alt, true);
        Assert.True(tresor.QueryEntries(Filter.All, "", 0, 1)[0].Angeheftet);
        tresor.SetPinned(alt, false);
        Assert.False(tresor.QueryEntries(Filter.All, "", 0, 1)[0].Angeheftet);

        tresor.DeleteEntry(weg);
        Assert.Equal(["alt", "neu"], Liste(tresor));
        Assert.Equal(2, tresor.CountEntries());

        // UpdateText replaces the text and drops the Html.
        tresor.UpdateText(alt, "geändert\nzweite Zeile");
        var inhalt = tresor.GetEntry(alt);
        Assert.Equal(("geändert\nzweite Zeile", (string?)null), (inhalt.Text, inhalt.Html));
        Assert.Equal(["geändert zweite Zeile", "neu"], Liste(tresor));
        // Duplicate detection then uses the edited text, so the same text returns the existing id.
        Assert.Equal((alt, false), tresor.InsertEntry(new ClipboardPayload { Text = "geändert\nzweite Zeile" }, ClipboardContentKind.Text, "Editor", null, 0, 0, DateTime.Now));
    }

    [Fact]
    public void EinstellungenBleibenImVerlauf()
    {
        var tresor = Hilfe.NeuerTresor();
        Assert.Null(tresor.GetSetting("ton"));
        tresor.SetSetting("ton", "1");
        tresor.SetSetting("ton", "0");
        // An empty value is kept as "" and does not read back as null.
        tresor.SetSetting("foto.muster", "");
        tresor.Dispose();

        tresor.Unlock(Hilfe.Kennwort);
        Assert.Equal(("0", ""), (tresor.GetSetting("ton"), tresor.GetSetting("foto.muster")));
        tresor.Dispose();
    }

    [Fact]
    public void HistoryStoreHaeltBisZurGrenzeUndTraegtNachDemEntsperrenNach()
    {
        using var tresor = Hilfe.NeuerTresor();
        // HistoryStore is static. This clears entries left by other tests.
        HistoryStore.Nachtragen(tresor);
        // The loop runs Grenze + 1 times. The last Add comes when the store is already full and is
        // dropped.
        for (int i = 0; i <= HistoryStore.Grenze; i++)
        {
            Assert.Equal(i >= HistoryStore.Grenze, HistoryStore.Voll);
            HistoryStore.Add(new HistoryStore.HistoryEntry(new ClipboardPayload { Text = $"Nr. {i}" }, ClipboardContentKind.Text, "Editor", null, 0, 0, Anfang.AddSeconds(i)));
        }

        HistoryStore.Nachtragen(tresor);

        Assert.False(HistoryStore.Voll);
        Assert.Equal(HistoryStore.Grenze, tresor.CountEntries());
        // "Nr. 200" was dropped, so the newest entry is "Nr. 199".
        Assert.Equal(["Nr. 199", "Nr. 198"], Liste(tresor, anzahl: 2));
        Assert.Equal("Nr. 0", Liste(tresor, anzahl: 300)[^1]);

        // Scheitert das Eintragen, wartet der Eintrag weiter.
        HistoryStore.Add(new HistoryStore.HistoryEntry(new ClipboardPayload { Text = "Nach dem Sperren" }, ClipboardContentKind.Text, "Editor", null, 0, 0, Anfang.AddHours(1)));
        tresor.Dispose();
        // Inserting into a closed vault throws, and the entry keeps waiting for the next
        // Nachtragen.
        Assert.Throws<InvalidOperationException>(() => HistoryStore.Nachtragen(tresor));
        tresor.Unlock(Hilfe.Kennwort);
        HistoryStore.Nachtragen(tresor);
        Assert.Equal("Nach dem Sperren", Liste(tresor, anzahl: 1)[0]);
    }
}

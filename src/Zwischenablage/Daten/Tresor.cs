using System.IO;
using System.Security.Cryptography;
using System.Text;
using ClipboardApp;
using Microsoft.Data.Sqlite;

namespace Zwischenablage.Daten;

/// <summary>
/// Der Verlauf: eine mit dem Kennwort verschlüsselte SQLite-Datei (SQLite3 Multiple Ciphers) mit den
/// Einträgen und den Einstellungen. Solange sie offen ist, hält dieses Programm sie exklusiv.
/// </summary>
public sealed class EncryptedHistoryDb : IDisposable
{
    /// <summary>So viele Zeichen zeigt die Zeile eines Eintrags höchstens.</summary>
    private const int Zeilenlaenge = 200;

    private const string Tabellen = """
        CREATE TABLE IF NOT EXISTS eintraege (
            id INTEGER PRIMARY KEY, zeit INTEGER NOT NULL, art INTEGER NOT NULL, quelle TEXT NOT NULL,
            kurztext TEXT NOT NULL, groesse INTEGER NOT NULL, breite INTEGER NOT NULL, hoehe INTEGER NOT NULL,
            miniatur BLOB, angeheftet INTEGER NOT NULL DEFAULT 0, kennung TEXT NOT NULL,
            text TEXT, html TEXT, rtf TEXT, png BLOB, dateien TEXT);
        CREATE INDEX IF NOT EXISTS eintraege_kennung ON eintraege(kennung);
        CREATE INDEX IF NOT EXISTS eintraege_zeit ON eintraege(zeit);
        CREATE TABLE IF NOT EXISTS einstellungen (schluessel TEXT PRIMARY KEY, wert TEXT NOT NULL);
        """;

    private readonly object sperre = new();
    private SqliteConnection? verbindung;

    public EncryptedHistoryDb(string pfad)
    {
        Pfad = pfad;
    }

    public string Pfad { get; }

    /// <summary>Ob die Verlaufsdatei da ist.</summary>
    public bool Existiert => File.Exists(Pfad);

    /// <summary>Ob der Verlauf entsperrt und offen ist.</summary>
    public bool Offen => verbindung != null;

    /// <summary>Legt eine neue, mit dem Kennwort verschlüsselte Datei samt Tabellen an und lässt sie offen.</summary>
    public void CreateEncrypted(string kennwort)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(Pfad))!);
        Oeffnen(kennwort);
    }

    /// <summary>Öffnet die vorhandene Datei mit dem Kennwort.</summary>
    /// <exception cref="WrongPasswordException">Das Kennwort passt nicht.</exception>
    /// <exception cref="DatabaseBusyException">Ein anderes Clipstead hält die Datei offen.</exception>
    public void Unlock(string kennwort)
    {
        if (!Existiert) throw new FileNotFoundException(null, Pfad);
        Oeffnen(kennwort);
    }

    /// <summary>Verschlüsselt die offene Datei mit dem neuen Kennwort.</summary>
    public void ChangePassword(string kennwort)
    {
        lock (sperre)
        {
            using var befehl = Befehl("SELECT quote($kennwort)", ("$kennwort", kennwort));
            befehl.CommandText = "PRAGMA rekey = " + (string)befehl.ExecuteScalar()!;
            befehl.Parameters.Clear();
            befehl.ExecuteNonQuery();
        }
    }

    private void Oeffnen(string kennwort)
    {
        // Any earlier connection is closed first, which releases its exclusive lock.
        Dispose();
        // With pooling off, Dispose really closes the file and drops the lock. DefaultTimeout is
        // in seconds, so a held file fails fast as busy.
        var neu = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = Pfad,
            Password = kennwort,
            Pooling = false,
            DefaultTimeout = 1,
        }.ToString());
        try
        {
            neu.Open();
            using var befehl = neu.CreateCommand();
            // Die exklusive Sperre bleibt bis zum Schließen: ein zweites Clipstead kommt nicht an die Datei.
            befehl.CommandText = "PRAGMA locking_mode = EXCLUSIVE; BEGIN EXCLUSIVE; " + Tabellen + " COMMIT;";
            // In EXCLUSIVE locking mode, the lock taken by BEGIN EXCLUSIVE stays after COMMIT
            // until the connection closes.
            befehl.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            neu.Dispose();
            // SQLite code 26 (not a database) is what a wrong key produces. Codes 5 and 6 mean
            // busy and locked.
            if (ex is SqliteException { SqliteErrorCode: 26 }) throw new WrongPasswordException(ex);
            if (ex is SqliteException { SqliteErrorCode: 5 or 6 }) throw new DatabaseBusyException(ex);
            throw;
        }
        // enthaelt compares with the current culture, ignoring case, which SQLite's LIKE does not
        // do beyond ASCII.
        neu.CreateFunction("enthaelt", (string text, string suche) => text.Contains(suche, StringComparison.CurrentCultureIgnoreCase));
        // The connection is published only after the tables exist, so Offen is never true for a
        // half-opened file.
        lock (sperre) verbindung = neu;
    }

    public string? GetSetting(string schluessel)
    {
        lock (sperre)
        {
            using var befehl = Befehl("SELECT wert FROM einstellungen WHERE schluessel = $schluessel", ("$schluessel", schluessel));
            return befehl.ExecuteScalar() as string;
        }
    }

    public void SetSetting(string schluessel, string wert)
    {
        lock (sperre)
        {
            using var befehl = Befehl("INSERT INTO einstellungen (schluessel, wert) VALUES ($schluessel, $wert) " +
                "ON CONFLICT (schluessel) DO UPDATE SET wert = excluded.wert", ("$schluessel", schluessel), ("$wert", wert));
            befehl.ExecuteNonQuery();
        }
    }

    /// <summary>Legt einen Inhalt ab. Steht derselbe Inhalt schon im Verlauf, rückt er mit der neuen Zeit
    /// nach oben und <c>Neu</c> ist false.</summary>
    public (long Id, bool Neu) InsertEntry(ClipboardPayload inhalt, ClipboardContentKind art, string quelle,
        byte[]? miniatur, int breite, int hoehe, DateTime zeit)
    {
        // The hash is computed outside the lock.
        var kennung = Kennung(inhalt, art);
        lock (sperre)
        {
            using var suchen = Befehl("SELECT id FROM eintraege WHERE kennung = $kennung LIMIT 1", ("$kennung", kennung));
            // For a duplicate, only the time changes. Source, thumbnail, HTML and RTF stay as
            // first stored.
            if (suchen.ExecuteScalar() is long vorhanden)
            {
                using var hoch = Befehl("UPDATE eintraege SET zeit = $zeit WHERE id = $id", ("$zeit", zeit.Ticks), ("$id", vorhanden));
                hoch.ExecuteNonQuery();
                return (vorhanden, false);
            }
            using var einfuegen = Befehl("""
                INSERT INTO eintraege (zeit, art, quelle, kurztext, groesse, breite, hoehe, miniatur, kennung, text, html, rtf, png, dateien)
                VALUES ($zeit, $art, $quelle, $kurztext, $groesse, $breite, $hoehe, $miniatur, $kennung, $text, $html, $rtf, $png, $dateien);
                SELECT last_insert_rowid();
                """,
                ("$zeit", zeit.Ticks), ("$art", (int)art), ("$quelle", quelle), ("$kurztext", Kurztext(inhalt)),
                ("$groesse", Groesse(inhalt)), ("$breite", breite), ("$hoehe", hoehe), ("$miniatur", miniatur),
                ("$kennung", kennung), ("$text", inhalt.Text), ("$html", inhalt.Html), ("$rtf", inhalt.Rtf),
                ("$png", inhalt.Png), ("$dateien", inhalt.Dateien == null ? null : string.Join("\n", inhalt.Dateien)));
            // The INSERT and last_insert_rowid() run as one command on the same connection under
            // the lock, so the id belongs to this row.
            return ((long)einfuegen.ExecuteScalar()!, true);
        }
    }

    /// <summary>Die Einträge, neueste zuerst, ab dem Eintrag <paramref name="ab"/> höchstens <paramref name="anzahl"/>;
    /// <paramref name="suche"/> findet Text ohne Rücksicht auf Groß- und Kleinschreibung.</summary>
    public List<Eintrag> QueryEntries(Filter filter, string suche, int ab, int anzahl)
    {
        ClipboardContentKind? art = filter switch
        {
            Filter.Images => ClipboardContentKind.Image,
            Filter.Text => ClipboardContentKind.Text,
            Filter.Files => ClipboardContentKind.Files,
            _ => null,
        };
        var liste = new List<Eintrag>();
        lock (sperre)
        {
            // An empty search skips matching. Otherwise it looks at text and file paths joined by
            // a newline. id DESC breaks ties in time, so paging with ab stays stable.
            using var befehl = Befehl("""
                SELECT id, zeit, art, kurztext, quelle, groesse, breite, hoehe, miniatur, angeheftet FROM eintraege
                WHERE ($art IS NULL OR art = $art)
                  AND ($suche = '' OR enthaelt(coalesce(text, '') || char(10) || coalesce(dateien, ''), $suche))
                ORDER BY zeit DESC, id DESC LIMIT $anzahl OFFSET $ab
                """, ("$art", (int?)art), ("$suche", suche), ("$anzahl", anzahl), ("$ab", ab));
            using var leser = befehl.ExecuteReader();
            while (leser.Read())
            {
                var eintrag = new Eintrag
                {
                    Id = leser.GetInt64(0),
                    Zeit = new DateTime(leser.GetInt64(1)),
                    Art = (ClipboardContentKind)leser.GetInt32(2),
                    Kurztext = leser.GetString(3),
                    Quelle = leser.GetString(4),
                    Groesse = leser.GetInt64(5),
                    BildBreite = leser.GetInt32(6),
                    BildHoehe = leser.GetInt32(7),

                    Angeheftet = leser.GetBoolean(9),
                };
                // Only rows with a thumbnail need WPF decoding. A thumbnail that does not decode
                // leaves Vorschau null.
                if (!leser.IsDBNull(8)) VorschauSetzen(eintrag, (byte[])leser[8]);
                liste.Add(eintrag);
            }
        }
        return liste;
    }

    /// <summary>Eigene Methode: nur Einträge mit Miniatur brauchen dafür WPF.</summary>
    private static void VorschauSetzen(Eintrag eintrag, byte[] miniatur) => eintrag.Vorschau = ImageUtilities.DecodeImage(miniatur);

    public long CountEntries()
    {
        lock (sperre)
        {
            using var befehl = Befehl("SELECT count(*) FROM eintraege");
            return (long)befehl.ExecuteScalar()!;
        }
    }

    /// <summary>Der ganze Inhalt eines Eintrags, so wie er abgelegt wurde.</summary>
    public ClipboardPayload GetEntry(long id)
    {
        lock (sperre)
        {
            using var befehl = Befehl("SELECT text, html, rtf, png, dateien FROM eintraege WHERE id = $id", ("$id", id));
            using var leser = befehl.ExecuteReader();
            // An unknown id yields an empty payload, not an exception.
            if (!leser.Read()) return new ClipboardPayload();
            return new ClipboardPayload
            {
                Text = (leser[0] as string)!,
                Html = (leser[1] as string)!,
                Rtf = (leser[2] as string)!,
                Png = (leser[3] as byte[])!,
                Dateien = (leser[4] as string)?.Split('\n')!,
            };
        }
    }

    public void MoveToTop(long id) => Aendern("UPDATE eintraege SET zeit = $wert WHERE id = $id", id, DateTime.Now.Ticks);

    public void SetPinned(long id, bool an) => Aendern("UPDATE eintraege SET angeheftet = $wert WHERE id = $id", id, an);

    public void DeleteEntry(long id) => Aendern("DELETE FROM eintraege WHERE id = $id", id, null);

    /// <summary>Ersetzt den Text eines Eintrags (Bearbeiten); die übrigen Darstellungen gelten dann nicht mehr.</summary>
    public void UpdateText(long id, string text)
    {
        var inhalt = new ClipboardPayload { Text = text };
        lock (sperre)
        {
            // The identity is rebuilt from the new text as a Text entry. A later capture of the
            // same text then matches this row.
            using var befehl = Befehl("""
                UPDATE eintraege SET text = $text, html = NULL, rtf = NULL, kurztext = $kurztext, groesse = $groesse,
                    kennung = $kennung WHERE id = $id
                """, ("$text", text), ("$kurztext", Kurztext(inhalt)), ("$groesse", Groesse(inhalt)),
                ("$kennung", Kennung(inhalt, ClipboardContentKind.Text)), ("$id", id));
            befehl.ExecuteNonQuery();
        }
    }

    /// <summary>Schließt die Datei und gibt sie frei.</summary>
    public void Dispose()
    {
        lock (sperre)
        {
            verbindung?.Dispose();
            verbindung = null;
        }
    }

    private void Aendern(string sql, long id, object? wert)
    {
        lock (sperre)
        {
            using var befehl = Befehl(sql, ("$id", id), ("$wert", wert));
            befehl.ExecuteNonQuery();
        }
    }

    private SqliteCommand Befehl(string sql, params (string Name, object? Wert)[] werte)
    {
        // Every query fails with InvalidOperationException while the history is locked.
        var befehl = (verbindung ?? throw new InvalidOperationException("Der Verlauf ist gesperrt.")).CreateCommand();
        befehl.CommandText = sql;
        foreach (var (name, wert) in werte)
        {
            befehl.Parameters.AddWithValue(name, wert ?? DBNull.Value);
        }
        return befehl;
    }

    /// <summary>Woran derselbe Inhalt wiedererkannt wird.</summary>
    private static string Kennung(ClipboardPayload inhalt, ClipboardContentKind art)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The NUL separators keep the fields apart, so text "ab" with no files hashes differently
        // from text "a" with file "b". HTML, RTF and source do not count, so content that differs
        // only there counts as the same entry.
        hash.AppendData(Encoding.UTF8.GetBytes($"{(int)art}\0{inhalt.Text}\0{string.Join("\n", inhalt.Dateien ?? [])}\0"));
        hash.AppendData(inhalt.Png ?? []);
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>Der Text auf einer Zeile, gekürzt; bei einer Datei-Liste die Dateinamen.</summary>
    private static string Kurztext(ClipboardPayload inhalt)
    {
        var text = inhalt.Dateien != null ? string.Join(", ", inhalt.Dateien.Select(Path.GetFileName)) : inhalt.Text ?? "";
        // Only the first 800 characters are scanned. Runs of whitespace, line breaks included,
        // collapse to one space, so "a\n\n  b" becomes "a b".
        text = string.Join(' ', text[..Math.Min(text.Length, 4 * Zeilenlaenge)].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // More than 200 characters are cut to 200 plus an ellipsis.
        return text.Length > Zeilenlaenge ? text[..Zeilenlaenge] + "…" : text;
    }

    /// <summary>
    /// The size counts the UTF-8 bytes of text, HTML, RTF and paths, plus the PNG length. The
    /// thumbnail is not counted. Text "Ä" gives 2.
    /// </summary>
    private static long Groesse(ClipboardPayload inhalt) =>
        Encoding.UTF8.GetByteCount(inhalt.Text + inhalt.Html + inhalt.Rtf + string.Join("\n", inhalt.Dateien ?? [])) + (inhalt.Png?.Length ?? 0L);
}

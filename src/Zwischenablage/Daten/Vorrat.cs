using ClipboardApp;

namespace Zwischenablage.Daten;

/// <summary>
/// Was kopiert wird, solange kein Verlauf offen ist (vor dem Entsperren), wartet hier, bis zu 200 Einträge,
/// und wird nach dem Entsperren in seiner Reihenfolge nachgetragen.
/// </summary>
public static class HistoryStore
{
    /// <summary>
    /// Add silently drops entries beyond this count. Nothing is replaced and nothing is reported.
    /// </summary>
    public const int Grenze = 200;

    private static readonly List<HistoryEntry> Wartend = [];

    /// <summary>Ein wartender Inhalt mit allem, was der Verlauf dazu braucht.</summary>
    public sealed record HistoryEntry(ClipboardPayload Inhalt, ClipboardContentKind Art, string Quelle,
        byte[]? Miniatur, int Breite, int Hoehe, DateTime Zeit);

    /// <summary>Ob keine weiteren Einträge mehr warten können.</summary>
    public static bool Voll
    {
        get
        {
            lock (Wartend) return Wartend.Count >= Grenze;
        }
    }

    public static void Add(HistoryEntry eintrag)
    {
        lock (Wartend)
        {
            // When the store is full the new entry is lost. The first 200 entries are kept, not
            // the latest.
            if (Wartend.Count < Grenze) Wartend.Add(eintrag);
        }
    }

    /// <summary>Trägt die wartenden Einträge in ihrer Reihenfolge in den offenen Verlauf ein; ein Eintrag wartet, bis er eingetragen ist.</summary>
    public static void Nachtragen(EncryptedHistoryDb tresor)
    {
        HistoryEntry[] eintraege;
        lock (Wartend)
        {
            // Copy the list under the lock, then insert without holding it, so Add is not blocked
            // while the database writes.
            eintraege = [.. Wartend];
        }
        foreach (var e in eintraege)
        {
            tresor.InsertEntry(e.Inhalt, e.Art, e.Quelle, e.Miniatur, e.Breite, e.Hoehe, e.Zeit);
            // An entry is removed only after its insert returns. If an insert throws, that entry
            // and all later ones keep waiting, still in order.
            lock (Wartend) Wartend.Remove(e);
        }
    }
}

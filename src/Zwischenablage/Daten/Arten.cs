namespace Zwischenablage.Daten;

/// <summary>Was ein Eintrag enthält.</summary>
public enum ClipboardContentKind
{
    /// <summary>
    /// These values are stored as integers in the art column, so reordering them changes the
    /// meaning of stored rows.
    /// </summary>
    Text,
    Image,
    Files,
}

/// <summary>Welche Einträge die Leiste zeigt: alle, nur Bilder, nur Texte oder nur Datei-Listen.</summary>
public enum Filter
{
    /// <summary>
    /// All maps to no kind filter in QueryEntries. The others each map to one ClipboardContentKind.
    /// </summary>
    All,
    Images,
    Text,
    Files,
}

/// <summary>Wo die Leiste erscheint: am rechten, linken, oberen oder unteren Rand, am Mauszeiger oder an fester Stelle.</summary>
public enum Position
{
    Right,
    Left,
    Top,
    Bottom,
    Mouse,
    Fixed,
}

/// <summary>Der Verlauf ist gerade woanders geöffnet (anderer PC, anderes Konto, zweites Clipstead).</summary>
public sealed class DatabaseBusyException(Exception innen) : Exception(innen.Message, innen);

/// <summary>Das Kennwort passt nicht zur Verlaufsdatei.</summary>
public sealed class WrongPasswordException(Exception innen) : Exception(innen.Message, innen);

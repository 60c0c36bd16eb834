using System.IO;

namespace ClipboardApp;

/// <summary>Schreibt Fehler- und Messprotokolle (fehler.log, messung.log); ab 1 MB wird eine Datei nach *.alt verschoben.</summary>
public static class Logger
{
    static readonly object sperre = new();
    static string ordner = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Clipstead");

    /// <summary>Ordner der Protokolle.</summary>
    public static string Ordner { get => ordner; set => ordner = value; }
    /// <summary>Messprotokoll ein oder aus; Voreinstellung aus.</summary>
    public static bool Messen { get; set; }

    public static void LogError(string kurz, Exception ex)
    {
        Schreibe("fehler.log", $"{kurz}: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
        // Errors tagged "Kuerzel" go only to the log and are not passed to CrashReporter.
        if (kurz != "Kuerzel")
            CrashReporter.Report(ex, kurz);
    }

    public static void LogMessage(string nachricht) => Schreibe("fehler.log", nachricht);

    /// <summary>Schreibt einen Messwert ins Messprotokoll, wenn Messen eingeschaltet ist.</summary>
    public static void LogMeasurement(string name, double millisekunden)
    {
        if (Messen)
            Schreibe("messung.log", $"{name}\t{millisekunden:0.0}");
    }

    static void Schreibe(string datei, string zeile)
    {
        try
        {
            // The lock serialises rotation and append across threads.
            lock (sperre)
            {
                Directory.CreateDirectory(Ordner);
                var pfad = Path.Combine(Ordner, datei);
                // Above 1,000,000 bytes the file replaces any previous .alt, so at most two files
                // exist per log. The size is checked before writing, so a file may exceed the
                // limit by one line.
                if (File.Exists(pfad) && new FileInfo(pfad).Length > 1_000_000)
                    File.Move(pfad, pfad + ".alt", true);
                File.AppendAllText(pfad, $"{System.DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}\t{zeile}\n");
            }
        }
        catch
        {
            // Protokoll nicht schreibbar: weiterlaufen
        }
    }
}

using System.IO;

namespace ClipboardApp;

/// <summary>Legt zu einem Fehler einen Absturzbericht neben fehler.log ab: Zusammenhang, Zeit,
/// Programmversion und der ganze Fehler. Nichts geht ins Netz.</summary>
public static class CrashReporter
{
    public static void Report(Exception fehler, string zusammenhang)
    {
        try
        {
            Directory.CreateDirectory(Logger.Ordner);
            var jetzt = DateTime.Now;
            var version = typeof(CrashReporter).Assembly.GetName().Version;
            File.WriteAllText(Path.Combine(Logger.Ordner, $"absturz-{jetzt:yyyy-MM-dd-HHmmss-fffffff}.txt"),
                $"{zusammenhang}\n{jetzt:yyyy-MM-dd HH:mm:ss.fff}\nClipstead {version}\n{fehler}\n");
        }
        catch
        {
            // Bericht nicht schreibbar: weiterlaufen
        }
    }
}

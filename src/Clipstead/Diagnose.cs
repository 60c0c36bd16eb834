/*
 * Appends timestamped lines to an error log and a timing log in a folder that defaults to a
 * per-user local application data subfolder and can be replaced through Ordner. LogError,
 * LogMessage and LogTiming all pass their text to WriteLine. WriteLine takes one shared lock,
 * rolls a file over once it grows past the size limit, and discards any exception it hits.
 * LogError also forwards the exception to CrashReporter.Report, except for the "Kuerzel" context.
 */
using System;
using System.IO;
using ClipboardApp;

namespace App.Distribution;

/// <summary>Meldet Fehler in fehler.log. Synchrone Schreibvorgänge mit kurzem Sperren gegen
/// parallele Aufrufe.</summary>
public static class Logger
{
    private static bool measure;

    public static string Ordner
    {
        get
        {
            return folder;
        }
        set
        {
            folder = value;
        }
    }

    /// <summary>Ob Zeitmessungen in messung.log geschrieben werden.</summary>
    public static bool Messen
    {
        get
        {
            return measure;
        }
        set
        {
            measure = value;
        }
    }

    public static void LogError(string context, System.Exception error)
    {
        WriteLine("fehler.log", $"{context}: {error.GetType().Name}: {error.Message}\n{error.StackTrace}");
        if (context != "Kuerzel")
        {
            CrashReporter.Report(error, context);
        }
    }

    public static void LogMessage(string message)
    {
        WriteLine("fehler.log", message);
    }

    public static void LogTiming(string name, double milliseconds)
    {
        if (Messen)
        {
            WriteLine("messung.log", $"{name}\t{milliseconds:0.0}");
        }
    }

    private static void WriteLine(string fileName, string text)
    {
        try
        {
            lock (writeLock)
            {
                Directory.CreateDirectory(Ordner);
                string path = Path.Combine(Ordner, fileName);
                // The limit is 1,000,000 bytes. For example, a 1,200,000-byte fehler.log is moved
                // to fehler.log.alt, replacing any older .alt file, and the new line starts a
                // fresh file, so each log has at most two generations.
                if (File.Exists(path) && new FileInfo(path).Length > 1000000)
                {
                    File.Move(path, path + ".alt", true);
                }
                File.AppendAllText(path, $"{System.DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}\t{text}\n");
            }
        }
        catch
        {
        }
    }

    private static readonly object writeLock = new object();
    private static string folder = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Clipstead");
}

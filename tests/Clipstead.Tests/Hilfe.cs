using Zwischenablage.Daten;
using Xunit;

// Translator, Logger, LicenseManager und HistoryStore halten statischen Zustand: nacheinander testen.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Clipstead.Tests;

static class Hilfe
{
    public const string Kennwort = "Sommer-Regen-2026";

    public static string Ordner()
    {
        // A new folder on each call keeps tests from seeing each other's files.
        var ordner = Path.Combine(Path.GetTempPath(), "clipstead-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(ordner);
        return ordner;
    }

    public static EncryptedHistoryDb NeuerTresor()
    {
        var tresor = new EncryptedHistoryDb(Path.Combine(Ordner(), "Clipboard.db"));
        // All test vaults use the same password, so tests can close and reopen them with
        // Hilfe.Kennwort.
        tresor.CreateEncrypted(Kennwort);
        return tresor;
    }
}

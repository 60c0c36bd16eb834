namespace ClipboardApp;

/// <summary>Erkennt, ob das Programm als App-Paket (MSIX) läuft.</summary>
static class PackageDetector
{
    const int KeinPaket = 15700; // APPMODEL_ERROR_NO_PACKAGE: der Prozess hat keine Paketidentität

    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int laenge, char[]? name);

    /// <summary>Läuft das Programm als Paket?</summary>
    public static bool IstPaket { get; } = PaketPruefen();

    static bool PaketPruefen()
    {
        try
        {
            var laenge = 0;
            // With a zero length and no buffer, a packaged process fails with a buffer error
            // rather than success. Only 15700 means no package.
            return GetCurrentPackageFullName(ref laenge, null) != KeinPaket;
        }
        catch
        {
            return false;   // Funktion nicht verfügbar: kein Paket
        }
    }
}

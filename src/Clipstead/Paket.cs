using System.Runtime.InteropServices;

namespace App.Distribution;

/// <summary>Erkennt, ob Clipstead als MSIX-Paket läuft. Außerhalb des Pakets ist das hier
/// immer false.</summary>
internal static class PackageIdentity
{
    /// <summary>APPMODEL_ERROR_NO_PACKAGE: der Prozess hat keine Paket-Identität. Jedes andere
    /// Ergebnis der Abfrage gilt als Paket.</summary>
    private const int ErrorNoPackage = 15700;

    /// <summary>Fragt den vollständigen Paketnamen des Prozesses ab.</summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int length, char[] name);

    /// <summary>True, wenn die App als MSIX-Paket läuft (eine Paket-Identität hat).</summary>
    public static bool IstPaket
    {
        get
        {
            return isPackaged;
        }
    }

    /// <summary>Ob der Prozess eine Paket-Identität hat; nur die Größe wird abgefragt.</summary>
    private static bool DetectPackage()
    {
        try
        {
            int length = 0;
            // A zero length with no buffer only asks for the size. A packaged process returns a
            // buffer-too-small code, which counts as packaged.
            return !(GetCurrentPackageFullName(ref length, null) == ErrorNoPackage);
        }
        catch
        {
            // If the call cannot be made at all, for example because the function is not exported,
            // the process counts as unpackaged.
            return false;
        }
    }

    /// <summary>
    /// Computed once when the type is first used. It never changes afterwards.
    /// </summary>
    private static readonly bool isPackaged = DetectPackage();
}

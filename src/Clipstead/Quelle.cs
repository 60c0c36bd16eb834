namespace ClipboardApp;

public static class ServerEndpoints
{
    /// <summary>Fester Programmname, mit dem sich das Programm beim Lizenzserver meldet.</summary>
    public const string ProductCode = "clipstead";

    /// <summary>Lizenzserver, der Reihe nach versucht.</summary>
    public static readonly string[] LicenseServers = ["https://license.vendor.example/", "https://srv03.vendor.example/license/"];

    /// <summary>Update-Quellen; die Umgebungsvariable ZW_UPDATE_BASIS ersetzt sie durch eine einzige Quelle.</summary>
    public static string[] UpdateQuellen
    {
        get
        {
            var basis = Environment.GetEnvironmentVariable("ZW_UPDATE_BASIS");
            // A set variable replaces both sources. The trailing slash is normalised, so "x" and
            // "x//" both become "x/".
            return !string.IsNullOrEmpty(basis)
                ? [basis.TrimEnd('/') + "/"]
                : ["https://updates.vendor.example/clipstead/", "https://srv03.vendor.example/updates/clipstead/"];
        }
    }
}

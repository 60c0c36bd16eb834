using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Zwischenablage.Daten;

namespace ClipboardApp;

/// <summary>Freischaltung über den Lizenzserver: der Server bestätigt den Kauf mit einer signierten Quittung, die lokal geprüft und gespeichert wird.</summary>
public static class LicenseManager
{
    /// <summary>
    /// PEM public key that checks receipt signatures. The server signs with the matching private
    /// key, so replacing this key makes every stored receipt fail verification.
    /// </summary>
    const string pfand =
        "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEUhUk0Bk5Qqug/xIKBpO73Skmip/t\nVjaeJfpqzmDf/Q3jfdSMb5GIAKfr0X5tFiD2ZNJ/4dj58dsjoSQxphChmA==\n-----END PUBLIC KEY-----";
    const string fitzInstall = "lizenz.install";
    const string fitzDaten = "lizenz.daten";
    const string fitzSchluessel = "lizenz.schluessel";
    const string fitzGrenze = "lizenz.grenze";

    static EncryptedHistoryDb? fitz;
    static bool gilt;
    static long bis;
    static int grenze = 5;   // Demo-Grenze, kann vom Server aktualisiert werden

    /// <summary>Kaufseite, je nach Sprache.</summary>
    public static string KaufAdresse => Translator.Englisch ? "https://shop.example/en/products" : "https://shop.example/produkte";

    public static event Action? Geaendert;

    #region Zustand

    /// <summary>
    /// Both conditions must hold: the signed plus flag and an expiry still in the future (UTC Unix
    /// seconds). An expired receipt therefore switches Plus off without a server call.
    /// </summary>
    public static bool Plus => gilt && DateTimeOffset.UtcNow.ToUnixTimeSeconds() < bis;

    public static int DemoGrenze => grenze;

    /// <summary>
    /// This still returns the expiry date after it has passed, as long as the receipt set the plus
    /// flag.
    /// </summary>
    public static DateTime? GueltigBis => gilt ? DateTimeOffset.FromUnixTimeSeconds(bis).LocalDateTime : null;

    public static string? Schluessel => fitz?.GetSetting(fitzSchluessel);

    #endregion

    #region Start

    public static void Initialize(EncryptedHistoryDb e)
    {
        fitz = e;
        // The installation ID is created only once: 16 random bytes, giving 32 hex characters.
        // Deleting the setting produces a new ID, and existing receipts then stop matching.
        if (string.IsNullOrEmpty(e.GetSetting(fitzInstall)))
            e.SetSetting(fitzInstall, Convert.ToHexString(RandomNumberGenerator.GetBytes(16)));
        // A missing, non-numeric, zero or negative stored limit keeps the current value (initially
        // 5).
        if (int.TryParse(e.GetSetting(fitzGrenze), out var g) && g > 0) grenze = g;
        // This must run after fitz is assigned, because the install check reads fitz.
        Pruefe(e.GetSetting(fitzDaten));
    }

    /// <summary>Ordner, in dem die Platzkennung (platz.id) liegt.</summary>
    public static string PlatzOrdner { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Clipstead");
    static string? platz;

    /// <summary>Zufällige Kennung dieses Rechners, einmal erzeugt und in platz.id abgelegt.</summary>
    static string Platz
    {
        get
        {
            // The value is cached for the process, including the "0" fallback, so a failure is not
            // retried.
            if (platz != null) return platz;
            var datei = Path.Combine(PlatzOrdner, "platz.id");
            try
            {
                if (File.Exists(datei)) platz = File.ReadAllText(datei).Trim();
                // An empty or whitespace-only file is treated as missing and overwritten with a
                // new ID.
                if (string.IsNullOrEmpty(platz))
                {
                    Directory.CreateDirectory(PlatzOrdner);
                    platz = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                    File.WriteAllText(datei, platz);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Platz", ex);
                // The fallback still yields an installation ID, but it differs from the one in
                // platz.id, so receipts issued for that ID fail the install check.
                platz = "0";
            }
            return platz;
        }
    }

    /// <summary>Programmkennung, die an den Server geht und in die Signatur eingeht.</summary>
    const string eigen = ServerEndpoints.ProductCode;

    /// <summary>Installationskennung: SHA256 aus gespeicherter Kennung und Platzkennung, auf 32 Zeichen gekürzt.</summary>
    static string Install =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fitz?.GetSetting(fitzInstall) + "|" + Platz))).Substring(0, 32);

    /// <summary>Prüft eine Quittung: Signatur, Installationskennung und Ablauf; setzt den Zustand entsprechend.</summary>
    static bool Pruefe(string? quittung)
    {
        // State is reset first, so every early return or exception leaves Plus false.
        gilt = false;
        bis = 0;
        if (string.IsNullOrEmpty(quittung)) return false;
        try
        {
            using var doc = JsonDocument.Parse(quittung);
            var w = doc.RootElement;
            // A missing property or a wrong JSON type throws. That lands in the catch and counts
            // as invalid.
            var install = w.GetProperty("install").GetString() ?? "";
            var plus = w.GetProperty("plus").GetBoolean();
            var stufe = w.GetProperty("grenze").GetInt32();
            var tag = w.GetProperty("bis").GetInt64();
            var sig = Convert.FromBase64String(w.GetProperty("sig").GetString() ?? "");
            // The server must sign exactly this text: product code, install ID, plus as 1/0, limit
            // and expiry, joined by "\n". Any change in order or formatting breaks every receipt.
            // Example: "clipstead\nAB12…\n1\n5\n1700000000".
            var nachricht = $"{eigen}\n{install}\n{(plus ? 1 : 0)}\n{stufe}\n{tag}";
            using var ec = ECDsa.Create();
            ec.ImportFromPem(pfand);
            if (!ec.VerifyData(Encoding.UTF8.GetBytes(nachricht), sig, HashAlgorithmName.SHA256)) return false;
            // This is checked after the signature. A correctly signed receipt issued for another
            // installation is still rejected.
            if (!string.Equals(install, Install, StringComparison.Ordinal)) return false; // kopiert
            gilt = plus;
            bis = tag;
            // A valid but expired receipt returns false, even though gilt and bis stay set.
            return Plus;
        }
        catch (Exception ex)
        {
            Logger.LogError("Lizenz", ex);
            return false;
        }
    }

    #endregion

    #region Netz

    static Dictionary<string, object?> Feldern(params (string, object?)[] felder)
    {
        var d = new Dictionary<string, object?>();
        foreach (var (k, v) in felder) d[k] = v;
        return d;
    }

    /// <summary>
    /// Servers are tried in order. The first body that parses as JSON is returned whatever its HTTP
    /// status. Each attempt gets its own 15-second limit, linked to ct. The result is null when all
    /// servers fail.
    /// </summary>
    static async Task<JsonElement?> Fragen(HttpClient c, string weg, Dictionary<string, object?> d, CancellationToken ct)
    {
        foreach (var quelle in ServerEndpoints.LicenseServers)
        {
            try
            {
                using var fristuhr = CancellationTokenSource.CreateLinkedTokenSource(ct);
                fristuhr.CancelAfter(TimeSpan.FromSeconds(15));
                using var r = await c.PostAsJsonAsync(quelle + weg, d, fristuhr.Token);
                using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync(fristuhr.Token));
                // The document is disposed on return, so the element is cloned to stay usable.
                return doc.RootElement.Clone();
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
            {
            }
        }
        return null;
    }

    /// <summary>Beim Start: meldet sich beim Server, übernimmt eine neue Demo-Grenze und erneuert eine vorhandene Freischaltung.</summary>
    public static async Task CheckLicenseAsync(HttpClient client)
    {
        if (fitz is null) return;
        // The state is captured so that Geaendert fires only when Plus actually flips.
        var fristerInStufe = Plus;
        var version = typeof(LicenseManager).Assembly.GetName().Version?.ToString(3) ?? "";
        var antwort = await Fragen(client, "ping",
            Feldern(("install", Install), ("version", version), ("plus", Plus), ("programm", eigen)),
            CancellationToken.None);
        // Only a positive limit from the server is applied and persisted.
        if (antwort is { } a
            && a.TryGetProperty("grenze", out var g) && g.TryGetInt32(out var neueGrenze) && neueGrenze > 0
            && fitz != null)
        {
            grenze = neueGrenze;
            fitz.SetSetting(fitzGrenze, neueGrenze.ToString());
        }
        var schluessel = Schluessel;
        if (!string.IsNullOrEmpty(schluessel) && fitz != null)
        {
            var antwort2 = await Fragen(client, "aktivieren",
                Feldern(("schluessel", schluessel), ("install", Install), ("programm", eigen), ("erneuern", true)),
                CancellationToken.None);
            if (antwort2 is { } a2)
            {
                // A reply without "ok" keeps the stored receipt. Only an explicit false clears it.
                if (a2.TryGetProperty("ok", out var ok))
                {
                    if (ok.GetBoolean())
                    {
                        var neue = a2.GetProperty("lizenz").GetRawText();
                        // The renewed receipt is stored only if it passes the check.
                        if (Pruefe(neue)) fitz.SetSetting(fitzDaten, neue);
                    }
                    else
                    {
                        fitz.SetSetting(fitzDaten, "");
                        Pruefe(null);
                    }
                }
                // Server nicht erreichbar: die bisherige Quittung bleibt bis zu ihrem Ablauf gültig
            }
        }
        if (fristerInStufe != Plus) Geaendert?.Invoke();
    }

    #endregion

    #region Freischalten

    /// <summary>Aktiviert einen Schlüssel beim Server; bei Erfolg wird die Quittung gespeichert. Gibt den Fehlergrund als Text zurück, null bei Erfolg.</summary>
    public static async Task<string?> ActivateKeyAsync(HttpClient client, string schluessel)
    {
        // The key is normalised before the length check and before storing, so the stored key is
        // trimmed and upper-case.
        schluessel = schluessel.Trim().ToUpperInvariant();
        if (fitz is null) return Translator.Translate("Verlauf ist gesperrt.");
        // Keys shorter than 10 characters are rejected without contacting the server.
        if (schluessel.Length < 10) return Translator.Translate("Bitte den vollständigen Schlüssel eingeben.");
        var antwort = await Fragen(client, "aktivieren",
            Feldern(("schluessel", schluessel), ("install", Install), ("programm", eigen)), CancellationToken.None);
        if (antwort is not { } a) return Translator.Translate("Der Lizenzserver ist gerade nicht erreichbar. Bitte später erneut versuchen.");
        if (!a.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
        {
            // Prefers the English reason in English mode, then the German one, then a generic
            // text.
            return Translator.Englisch && a.TryGetProperty("grund_en", out var ge) ? ge.GetString()
                : a.TryGetProperty("grund", out var g) ? g.GetString() : Translator.Translate("Freischalten fehlgeschlagen.");
        }
        var quittung = a.GetProperty("lizenz").GetRawText();
        if (!Pruefe(quittung)) return Translator.Translate("Die Antwort des Servers ist ungültig.");
        // The receipt and the key are stored only after verification succeeded.
        fitz.SetSetting(fitzDaten, quittung);
        fitz.SetSetting(fitzSchluessel, schluessel);
        Geaendert?.Invoke();
        return null;
    }

    #endregion
}

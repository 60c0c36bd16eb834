/*
 * Holds the license state: a signed license record kept in the settings of an EncryptedHistoryDb,
 * a device identity built from a stored install id and a place id, and the free snippet limit.
 * Until Initialize runs, database is null and both server calls return early. Initialize creates
 * or recovers the install id, mirrors it into a file beside the place id, loads a stored limit and
 * verifies the stored record. VerifyLicense is the only code that sets plusGranted and expiresAt.
 * ActivateKeyAsync and RefreshLicenseAsync post to the license servers through PostJsonAsync,
 * store only records that verify, and raise Geaendert.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using Zwischenablage.Daten;

namespace App.Distribution;

/// <summary>Die Lizenz-Rechte: frei, Clipstead+, oder die eingebaute Demo-Grenze.</summary>
public static class License
{
    /// <summary>Der öffentliche Schlüssel, der die Lizenz-Urkunde prüft.</summary>
    private const string PublicKey = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEUhUk0Bk5Qqug/xIKBpO73Skmip/t\nVjaeJfpqzmDf/Q3jfdSMb5GIAKfr0X5tFiD2ZNJ/4dj58dsjoSQxphChmA==\n-----END PUBLIC KEY-----";

    /// <summary>Die Gerätekennung, die beim ersten Start einmalig eingerichtet wird.</summary>
    private const string InstallSettingKey = "lizenz.install";

    /// <summary>Die zuletzt vom Server empfangene Lizenz-Urkunde.</summary>
    private const string LicenseDataSettingKey = "lizenz.daten";

    /// <summary>Der Freischalt-Schlüssel, mit dem neue Urkunden abgerufen werden.</summary>
    private const string KeySettingKey = "lizenz.schluessel";

    /// <summary>Gemerkt, wenn der Server eine andere Grenze meldet als die eingebaute.</summary>
    private const string LimitSettingKey = "lizenz.grenze";

    /// <summary>Die Datenbank, in der die Lizenz gespeichert wird.</summary>
    private static EncryptedHistoryDb database;

    /// <summary>Ob die geprüfte Urkunde Plus freischaltet.</summary>
    private static bool plusGranted;

    /// <summary>Ablaufzeit der Urkunde (Unixzeit, Sekunden); danach hilft die Verlängerung.</summary>
    private static long expiresAt;

    /// <summary>Die zwischengespeicherte Platz-Kennung.</summary>
    private static string placeId;

    /// <summary>Die Kauf-Adresse, je nach Sprache.</summary>
    public static string KaufAdresse
    {
        get
        {
            if (!Localizer.Englisch)
            {
                return "https://shop.example/produkte";
            }
            return "https://shop.example/en/products";
        }
    }

    /// <summary>Meldet, dass sich der Plus-Zustand geändert hat.</summary>
    public static event System.Action Geaendert;

    /// <summary>Die Clipstead+-Lizenz ist noch gültig.</summary>
    public static bool Plus
    {
        get
        {
            // Plus needs both a verified plus flag and an unexpired record, so expiry takes effect
            // without re-verifying. For example, with expiresAt 1000, Plus is true at Unix time
            // 999 and false at 1000.
            if (plusGranted)
            {
                return System.DateTimeOffset.UtcNow.ToUnixTimeSeconds() < expiresAt;
            }
            return false;
        }
    }

    /// <summary>Anzahl der frei speicherbaren Schnipsel.</summary>
    public static int DemoGrenze
    {
        get
        {
            return demoLimit;
        }
    }

    /// <summary>Ablaufdatum der Plus-Urkunde (nur für die Anzeige).</summary>
    public static System.Nullable<System.DateTime> GueltigBis
    {
        get
        {
            if (!plusGranted)
            {
                // While the record granted plus, the expiry is reported even after it has passed.
                // A verified record with plus false gives null.
                return default(System.Nullable<System.DateTime>);
            }
            return new System.Nullable<System.DateTime>(System.DateTimeOffset.FromUnixTimeSeconds(expiresAt).LocalDateTime);
        }
    }

    /// <summary>Der auf dem Gerät gemerkte Freischalt-Schlüssel.</summary>
    public static string Schluessel
    {
        get
        {
            // Returns null until Initialize has set the database.
            return database?.GetSetting(KeySettingKey);
        }
    }

    public static void Initialize(EncryptedHistoryDb db)
    {
        database = db;
        string install = db.GetSetting(InstallSettingKey);
        // On an empty settings store, the install id is first taken from install.id if that file
        // holds a plausible value, so it survives a reset database. Otherwise it is the first 32
        // hex characters of SHA-256 over "install|" plus the place id.
        if (string.IsNullOrEmpty(install))
        {
            install = ReadStoredInstall() ?? System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("install|" + Platz))).Substring(0, 32);
            db.SetSetting(InstallSettingKey, install);
        }
        // Writes the id to install.id only when the file holds something else, keeping the file
        // and the setting in step.
        RememberInstall(install);
        int limit;
        // A stored server limit replaces the built-in 5 only when it parses as a positive integer;
        // an empty or malformed setting keeps the default.
        if (int.TryParse(db.GetSetting(LimitSettingKey), out limit) && limit > 0)
        {
            demoLimit = limit;
        }
        // Verification runs last because Install hashes the install setting that was just stored.
        VerifyLicense(db.GetSetting(LicenseDataSettingKey));
    }

    public static string PlatzOrdner
    {
        get
        {
            return placeFolder;
        }
        set
        {
            placeFolder = value;
        }
    }

    private static string ReadWindowsId()
    {
        try
        {
            // Opens the 64-bit registry view so the machine GUID comes from the same key whatever
            // the process bitness.
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64).OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
            {
                string machineGuid = key?.GetValue("MachineGuid") as string;
                string userSid = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value;
                if (string.IsNullOrEmpty(machineGuid) || string.IsNullOrEmpty(userSid))
                {
                    return null;
                }
                // Joining the machine GUID with the current user's SID makes the id differ per
                // user on one machine. The hash is cut to 32 hex characters, that is 16 bytes; any
                // failure is logged and gives null.
                return System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(machineGuid + "|" + userSid))).Substring(0, 32);
            }
        }
        catch (System.Exception e)
        {
            Logger.LogError("WindowsKennung", e);
            return null;
        }
    }

    private static string Platz
    {
        get
        {
            // The result is cached after the first lookup, whether it succeeded or failed, so the
            // file and the registry are consulted at most once per process.
            if (placeId != null)
            {
                return placeId;
            }
            string file = System.IO.Path.Combine(PlatzOrdner, "platz.id");
            try
            {
                if (System.IO.File.Exists(file))
                {
                    placeId = System.IO.File.ReadAllText(file).Trim();
                }
                // The Windows-derived id is used only with the default folder, so a relocated
                // PlatzOrdner gets its own file-based id.
                if (string.IsNullOrEmpty(placeId) && PlatzOrdner == DefaultFolder)
                {
                    placeId = ReadWindowsId();
                }
                // As a last resort, 16 random bytes become 32 hex characters, written to platz.id
                // so later starts read the same value.
                if (string.IsNullOrEmpty(placeId))
                {
                    System.IO.Directory.CreateDirectory(PlatzOrdner);
                    placeId = System.Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
                    System.IO.File.WriteAllText(file, placeId);
                }
            }
            catch (System.Exception e)
            {
                Logger.LogError("Platz", e);
                // On any failure the id becomes "0", and that value is cached so later calls do
                // not retry.
                placeId = "0";
            }
            return placeId;
        }
    }

    private static string MerkDatei
    {
        get
        {
            return System.IO.Path.Combine(PlatzOrdner, "install.id");
        }
    }

    private static string ReadStoredInstall()
    {
        try
        {
            if (!System.IO.File.Exists(MerkDatei))
            {
                return null;
            }
            string text = System.IO.File.ReadAllText(MerkDatei).Trim();
            int length = text.Length;
            // Only 16 to 64 hex digits are accepted. A 32-character hex string passes, while a
            // 15-character one or text containing "g" gives null, so a damaged file leads to a
            // freshly derived id.
            if (length < 16 || length > 64 || !System.Linq.Enumerable.All(text, System.Uri.IsHexDigit))
            {
                return null;
            }
            return text;
        }
        catch (System.Exception e)
        {
            Logger.LogError("InstallLesen", e);
            return null;
        }
    }

    private static void RememberInstall(string install)
    {
        try
        {
            // Skips the write when the file already holds the same id, so it is not rewritten on
            // every start.
            if (ReadStoredInstall() == install)
            {
                return;
            }
            System.IO.Directory.CreateDirectory(PlatzOrdner);
            System.IO.File.WriteAllText(MerkDatei, install);
        }
        catch (System.Exception e)
        {
            Logger.LogError("InstallMerken", e);
        }
    }

    /// <summary>Die Lizenz-Anfragen identifizieren.</summary>
    public static string Kennung
    {
        get
        {
            return Install;
        }
    }

    /// <summary>True, wenn sich aus der Windows-Kennung (Rechner und Benutzer) eine dauerhafte
    /// Gerätekennung ableiten lässt.</summary>
    public static bool GeraetErkannt
    {
        get
        {
            // Reads the registry on each call; true means a machine GUID and a user SID were both
            // available.
            return ReadWindowsId() != null;
        }
    }

    private static string Install
    {
        get
        {
            // Recomputed on each call as SHA-256 of the stored install id, "|" and the place id,
            // cut to 32 hex characters. If either part changes, records issued for the old value
            // stop verifying. Before Initialize, the setting part is an empty string.
            return System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(database?.GetSetting(InstallSettingKey) + "|" + Platz))).Substring(0, 32);
        }
    }

    /// <summary>Prüft die Urkunde: die <c>install</c>-Kennung muss zu diesem Gerät gehören
    /// (damit eine fremde Urkunde auf einem anderen Gerät nichts schaltet), und die vom Server
    /// signierte Aussage muss sich mit dem eingebauten Schlüssel bestätigen lassen.
    /// Ohne gültige Urkunde bleibt Plus aus.</summary>
    private static bool VerifyLicense(string data)
    {
        // The state is cleared first, so every failing path (null or empty data, a bad signature,
        // a foreign install, an exception) leaves Plus off.
        plusGranted = false;
        expiresAt = 0L;
        if (string.IsNullOrEmpty(data))
        {
            return false;
        }
        try
        {
            using (System.Text.Json.JsonDocument document = System.Text.Json.JsonDocument.Parse(data, default))
            {
                System.Text.Json.JsonElement root = document.RootElement;
                // A missing property or a wrong JSON type throws; the catch logs it and returns
                // false.
                string install = root.GetProperty("install").GetString() ?? "";
                bool plus = root.GetProperty("plus").GetBoolean();
                int limit = root.GetProperty("grenze").GetInt32();
                long until = root.GetProperty("bis").GetInt64();
                byte[] signature = System.Convert.FromBase64String(root.GetProperty("sig").GetString() ?? "");
                // Rebuilds the signed text from the fields, one per line, with plus written as 1
                // or 0. For example, install "AB", plus true, grenze 5 and bis 100 give the lines
                // tag, AB, 1, 5, 100. The grenze value is only covered by the signature here and
                // does not change demoLimit.
                string statement = $"clipstead\n{install}\n{(plus ? 1 : 0)}\n{limit}\n{until}";
                using (System.Security.Cryptography.ECDsa ecdsa = System.Security.Cryptography.ECDsa.Create())
                {
                    ecdsa.ImportFromPem(PublicKey);
                    if (!ecdsa.VerifyData(System.Text.Encoding.UTF8.GetBytes(statement), signature, System.Security.Cryptography.HashAlgorithmName.SHA256))
                    {
                        return false;
                    }
                    // The install check runs only after the signature holds, so a genuinely signed
                    // record for another device still returns false.
                    if (!string.Equals(install, Install, System.StringComparison.Ordinal))
                    {
                        return false;
                    }
                    plusGranted = plus;
                    expiresAt = until;
                    // Returns Plus rather than plus, so a non-plus or expired record still sets
                    // the fields but reports false. Both callers then decline to store it.
                    return Plus;
                }
            }
        }
        catch (System.Exception e)
        {
            Logger.LogError("Lizenz", e);
            return false;
        }
    }

    /// <summary>
    /// If a name appears twice, the later value overwrites the earlier one.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, object> BuildPayload(params System.ValueTuple<string, object>[] felder)
    {
        System.Collections.Generic.Dictionary<string, object> payload = new System.Collections.Generic.Dictionary<string, object>();
        foreach (System.ValueTuple<string, object> field in felder)
        {
            string name = field.Item1;
            object value = field.Item2;
            payload[name] = value;
        }
        return payload;
    }

    /// <summary>Spricht die Lizenz-Adressen nacheinander an und liefert das erste verständliche
    /// Ergebnis — mit 15 s Gesamtfrist je Adresse. Transport- und Antwort-Fehler gelten als nicht
    /// geantwortet, weiter geht es mit der nächsten Adresse; leer (null) nur, wenn keine
    /// erreichbar ist.</summary>
    private static async System.Threading.Tasks.Task<System.Nullable<System.Text.Json.JsonElement>> PostJsonAsync(System.Net.Http.HttpClient client, string path, System.Collections.Generic.Dictionary<string, object> payload, System.Threading.CancellationToken token)
    {
        // Servers are tried in the order of ServerEndpoints.LicenseServers. The first reply whose
        // body parses as JSON is returned whatever its HTTP status, so a JSON error body from one
        // server ends the loop. Exceptions of other types than the three filtered ones reach the
        // caller.
        foreach (string server in ServerEndpoints.LicenseServers)
        {
            try
            {
                // Linking to the caller's token lets either the caller or the 15-second limit
                // cancel. The limit covers both sending the post and reading the body.
                using (System.Threading.CancellationTokenSource timeout = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    timeout.CancelAfter(System.TimeSpan.FromSeconds(15.0));
                    using (System.Net.Http.HttpResponseMessage response = await client.PostAsJsonAsync(server + path, payload, timeout.Token))
                    {
                        string text = await response.Content.ReadAsStringAsync(timeout.Token);
                        using (System.Text.Json.JsonDocument document = System.Text.Json.JsonDocument.Parse(text, default))
                        {
                            // Cloning detaches the element from the document, which is disposed
                            // when the using block ends.
                            return document.RootElement.Clone();
                        }
                    }
                }
            }
            catch (System.Exception e) when (e is System.Net.Http.HttpRequestException || e is System.Threading.Tasks.TaskCanceledException || e is System.Text.Json.JsonException)
            {
            }
        }
        return null;
    }

    /// <summary>Schaltet mit dem Schlüssel frei; bei Erfolg wird die Urkunde gemerkt und
    /// <c>null</c> geliefert, sonst die Fehlermeldung.</summary>
    public static async System.Threading.Tasks.Task<string> ActivateKeyAsync(System.Net.Http.HttpClient client, string key)
    {
        // The key is normalized before the check, so surrounding spaces do not count toward the
        // ten-character minimum. It is sent and stored in upper case.
        key = key.Trim().ToUpperInvariant();
        if (database == null)
        {
            return Localizer.Translate("Verlauf ist gesperrt.");
        }
        if (key.Length < 10)
        {
            return Localizer.Translate("Bitte den vollständigen Schlüssel eingeben.");
        }
        System.Nullable<System.Text.Json.JsonElement> answer = await PostJsonAsync(client, "aktivieren", BuildPayload(("schluessel", key), ("install", Install), ("programm", "clipstead")), System.Threading.CancellationToken.None);
        if (!answer.HasValue)
        {
            return Localizer.Translate("Der Lizenzserver ist gerade nicht erreichbar. Bitte später erneut versuchen.");
        }
        System.Text.Json.JsonElement result = answer.Value;
        System.Text.Json.JsonElement ok;
        // A missing or false ok field counts as a refusal. The English reason is used when the UI
        // is English and the reply has one; otherwise the German reason, then a generic message.
        if (!result.TryGetProperty("ok", out ok) || !ok.GetBoolean())
        {
            System.Text.Json.JsonElement reasonEnglish, reason;
            return (Localizer.Englisch && result.TryGetProperty("grund_en", out reasonEnglish)) ? reasonEnglish.GetString() : (result.TryGetProperty("grund", out reason) ? reason.GetString() : Localizer.Translate("Freischalten fehlgeschlagen."));
        }
        // The record is kept as the raw JSON text of the lizenz property, so the same signed
        // fields can be verified again on later starts.
        string data = result.GetProperty("lizenz").GetRawText();
        // A failed check also clears the in-memory state, so Plus reads false until a later
        // verification succeeds, even if an earlier record is still stored.
        if (!VerifyLicense(data))
        {
            return Localizer.Translate("Die Antwort des Servers ist ungültig.");
        }
        database.SetSetting(LicenseDataSettingKey, data);
        database.SetSetting(KeySettingKey, key);
        Geaendert?.Invoke();
        return null;
    }

    /// <summary>Beim Start: die Lizenz nachschlagen (Programm + Gerätekennung + Plus) und, falls
    /// vorhanden, den Freischalt-Schlüssel mit senden (Erneuerung der Urkunde). Server unerreichbar →
    /// unverändert. Meldet der Server eine Grenze, ersetzt sie die eingebaute.</summary>
    public static async System.Threading.Tasks.Task RefreshLicenseAsync(System.Net.Http.HttpClient client)
    {
        if (database == null)
        {
            return;
        }
        // The state before any server call is kept so Geaendert fires once at the end, and only if
        // Plus actually changed.
        bool wasPlus = Plus;
        // Sends the first three parts of the assembly version, for example 1.4.2; without a
        // version, an empty string is sent.
        string version = typeof(License).Assembly.GetName().Version?.ToString(3) ?? "";
        System.Nullable<System.Text.Json.JsonElement> ping = await PostJsonAsync(client, "ping", BuildPayload(("install", Install), ("version", version), ("plus", Plus), ("programm", "clipstead")), System.Threading.CancellationToken.None);
        if (ping.HasValue)
        {
            System.Text.Json.JsonElement limitElement;
            int limit;
            // A positive grenze from the ping replaces the limit and is saved, so Initialize
            // restores it on the next start. A missing, non-integer or non-positive value changes
            // nothing.
            if (ping.Value.TryGetProperty("grenze", out limitElement) && limitElement.TryGetInt32(out limit) && limit > 0 && database != null)
            {
                demoLimit = limit;
                database.SetSetting(LimitSettingKey, limit.ToString());
            }
        }
        string key = Schluessel;
        if (!string.IsNullOrEmpty(key) && database != null)
        {
            // Renewal uses the same activate endpoint with erneuern set, sending the stored key
            // and the current install hash.
            System.Nullable<System.Text.Json.JsonElement> renewal = await PostJsonAsync(client, "aktivieren", BuildPayload(("schluessel", key), ("install", Install), ("programm", "clipstead"), ("erneuern", true)), System.Threading.CancellationToken.None);
            if (renewal.HasValue)
            {
                System.Text.Json.JsonElement result = renewal.Value;
                System.Text.Json.JsonElement ok;
                // The reply's ok field decides the outcome. If ok is true and the record verifies,
                // it is stored; if it fails verification, the stored record stays but the
                // in-memory state is cleared. If ok is false, the stored record is emptied and
                // Plus is turned off. No reply, or no ok field, changes nothing.
                if (result.TryGetProperty("ok", out ok))
                {
                    if (ok.GetBoolean())
                    {
                        string data = result.GetProperty("lizenz").GetRawText();
                        if (VerifyLicense(data))
                        {
                            database.SetSetting(LicenseDataSettingKey, data);
                        }
                    }
                    else
                    {
                        database.SetSetting(LicenseDataSettingKey, "");
                        VerifyLicense(null);
                    }
                }
            }
        }
        if (wasPlus != Plus)
        {
            Geaendert?.Invoke();
        }
    }

    /// <summary>
    /// The built-in snippet limit; only positive values from the stored setting or from a ping
    /// reply replace it.
    /// </summary>
    private static int demoLimit = 5;
    private static readonly string DefaultFolder = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Clipstead");
    /// <summary>
    /// PlatzOrdner starts at DefaultFolder, and Platz compares against it to decide whether the
    /// Windows-derived id may be used.
    /// </summary>
    private static string placeFolder = DefaultFolder;
}

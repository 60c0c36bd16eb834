using System.Net.Http;
using ClipboardApp;
using Stubs;
using Xunit;

namespace Clipstead.Tests;

public class LizenzTests
{
    private static readonly HttpClient Abgelehnt = new(new LicenseServerStandIn());

    /// <summary>Ein Netz, in dem kein Lizenzserver antwortet.</summary>
    private sealed class KeinNetz : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage anfrage, CancellationToken abbruch) =>
            throw new HttpRequestException("Keine Verbindung");
    }

    private const string Platz = "TESTPLATZ";

    private static Zwischenablage.Daten.EncryptedHistoryDb Anmelden()
    {
        Translator.ApplyLanguage(Translator.LanguageGerman);
        // Logger and LicenseManager hold static state. Each test points them at a fresh folder
        // before Initialize.
        Logger.Ordner = LicenseManager.PlatzOrdner = Hilfe.Ordner();
        // A fixed workstation id keeps the install hash predictable. The signature test recomputes
        // it from Platz.
        File.WriteAllText(Path.Combine(LicenseManager.PlatzOrdner, "platz.id"), Platz);
        var tresor = Hilfe.NeuerTresor();
        LicenseManager.Initialize(tresor);
        return tresor;
    }

    [Fact]
    public async Task AbgelehnterSchluesselBringtDenGrundUndSpeichertNichts()
    {
        using var tresor = Anmelden();

        // The server's reason is returned as is. Surrounding spaces and lower case do not stop the
        // key from reaching the server.
        Assert.Equal(LicenseServerStandIn.Grund, await LicenseManager.ActivateKeyAsync(Abgelehnt, " clst-12345-abcde "));
        Translator.ApplyLanguage(Translator.LanguageEnglish);
        // After the language switch, the English reason from the same answer is used.
        Assert.Equal(LicenseServerStandIn.GrundEnglisch, await LicenseManager.ActivateKeyAsync(Abgelehnt, "CLST-12345-ABCDE"));

        Assert.False(LicenseManager.Plus);
        Assert.Null(LicenseManager.GueltigBis);
        Assert.Null(LicenseManager.Schluessel);
        Assert.Null(tresor.GetSetting("lizenz.daten"));
    }

    [Fact]
    public async Task ZuKurzerSchluesselUndFehlenderServerWerdenGemeldet()
    {
        using var tresor = Anmelden();

        // A key that is too short is rejected before any request. Otherwise KeinNetz would lead to
        // the "not reachable" message, as on the next line.
        Assert.Equal("Bitte den vollständigen Schlüssel eingeben.", await LicenseManager.ActivateKeyAsync(new HttpClient(new KeinNetz()), " clst-1234 "));
        Assert.Equal("Der Lizenzserver ist gerade nicht erreichbar. Bitte später erneut versuchen.",
            await LicenseManager.ActivateKeyAsync(new HttpClient(new KeinNetz()), "CLST-12345-ABCDE"));
        Assert.Null(LicenseManager.Schluessel);
    }

    [Fact]
    public async Task AbgelehnteErneuerungLoeschtDieGespeicherteLizenz()
    {
        using var tresor = Anmelden();
        tresor.SetSetting("lizenz.schluessel", "CLST-12345-ABCDE");
        tresor.SetSetting("lizenz.daten", """{"install":"x","plus":true,"grenze":5,"bis":4102444800,"sig":"AAAA"}""");

        await LicenseManager.CheckLicenseAsync(Abgelehnt);

        // A refused renewal overwrites the stored data with an empty string, not null.
        Assert.Equal("", tresor.GetSetting("lizenz.daten"));
        Assert.False(LicenseManager.Plus);
    }

    [Fact]
    public void LizenzMitFalscherSignaturSchaltetPlusNichtFrei()
    {
        using var tresor = Anmelden();
        // Alles passt zu diesem Rechner, nur die Signatur nicht.
        var install = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(tresor.GetSetting("lizenz.install") + "|" + Platz)))[..32];
        var sig = Convert.ToBase64String(new byte[64]);
        tresor.SetSetting("lizenz.daten", $$"""{"install":"{{install}}","plus":true,"grenze":5,"bis":4102444800,"sig":"{{sig}}"}""");

        // Calling Initialize again reads the data just stored.
        LicenseManager.Initialize(tresor);

        Assert.False(LicenseManager.Plus);
        Assert.Null(LicenseManager.GueltigBis);
    }
}

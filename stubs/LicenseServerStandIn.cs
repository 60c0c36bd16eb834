// Stand-in für den Lizenzserver des Herstellers, der hier nicht zu haben ist. Er lehnt jede Anfrage ab
// (ok: false mit einem Grund) und schaltet nie etwas frei; die Tests geben ihn LicenseManager als HttpClient.
using System.Net;
using System.Net.Http.Json;

namespace Stubs;

public sealed class LicenseServerStandIn : HttpMessageHandler
{
    public const string Grund = "Dieser Schlüssel ist nicht gültig.";
    public const string GrundEnglisch = "This key is not valid.";

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage anfrage, CancellationToken abbruch) =>
        Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = JsonContent.Create(new { ok = false, grund = Grund, grund_en = GrundEnglisch }),
        });
}

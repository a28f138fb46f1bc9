/*
 * Registers KopiaApiClient as a typed HttpClient. Its base address comes from the URL saved by
 * KopiaEndpointStore, or from KopiaServerOptions.BaseUrl when none is saved. Its primary handler
 * keeps cookies and checks the server certificate with ValidateKopiaCert.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace KopiaCentral.KopiaClient;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddKopiaApiClient(this IServiceCollection services)
    {
        services.AddHttpClient<KopiaApiClient>((sp, client) =>
        {
            var options = sp.GetRequiredService<IOptions<KopiaServerOptions>>().Value;
            var baseUrl = KopiaEndpointStore.LoadBaseUrl() ?? options.BaseUrl;
            client.BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/");
            client.Timeout = TimeSpan.FromMinutes(2);
        })
        .ConfigurePrimaryHttpMessageHandler(sp =>
        {
            var options = sp.GetRequiredService<IOptions<KopiaServerOptions>>().Value;
            return new System.Net.Http.HttpClientHandler
            {
                CookieContainer = new System.Net.CookieContainer(),
                UseCookies = true,
            #pragma warning disable CA5359
                ServerCertificateCustomValidationCallback = (request, cert, _, errors) =>
                    ValidateKopiaCert(request?.RequestUri, cert, errors, options.ServerCertFingerprint)
            #pragma warning restore CA5359
            };
        });
        return services;
    }

    private static bool ValidateKopiaCert(
        Uri? requestUri,
        System.Security.Cryptography.X509Certificates.X509Certificate2? cert,
        System.Net.Security.SslPolicyErrors errors,
        string? fingerprint)
    {
        // A certificate that passes normal validation is accepted without further checks.
        if (errors == System.Net.Security.SslPolicyErrors.None)
            return true;
        if (cert is null)
            return false;
        // With no fingerprint configured, a certificate that fails validation is accepted only
        // when the request address is loopback.
        if (string.IsNullOrWhiteSpace(fingerprint))
            return requestUri is not null && requestUri.IsLoopback;
#pragma warning disable CA1850
        var hash = Convert.ToHexString(cert.GetCertHash(System.Security.Cryptography.HashAlgorithmName.SHA256));
#pragma warning restore CA1850
        // The fingerprint is matched against the certificate's SHA-256 hash in hex, ignoring case
        // and colons, so "ab:cd:…" matches "ABCD…".
        return string.Equals(hash, fingerprint.Replace(":", "", StringComparison.Ordinal), StringComparison.OrdinalIgnoreCase);
    }
}

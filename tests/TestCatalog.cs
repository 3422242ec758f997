using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

// L's language, Account's and Updates' files are process-wide, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ValsaZo.Tests;

/// <summary>Builds catalog servers the way operators write them, parsed by the program's own code.</summary>
internal static class TestCatalog
{
    public const string ApiKey = "test-api-key-0123456789";

    public static X509Certificate2 Certificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        // A round trip through PKCS#12 gives a certificate whose key Kestrel can use on every platform.
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }

    public static string NewKey() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    public static CatalogServer Server(string host, int apiPort, string serverKey, string apiCertPem, object? stealth = null)
    {
        var server = new Dictionary<string, object?>
        {
            ["id"] = "kr-seoul-1", ["country"] = "KR", ["name"] = new { en = "Seoul 1", ko = "서울 1" }, ["city"] = "Seoul",
            ["host"] = host, ["wgPort"] = 51820, ["apiPort"] = apiPort, ["serverPublicKey"] = serverKey,
            ["apiKey"] = ApiKey, ["apiCert"] = apiCertPem,
        };
        if (stealth is not null) server["stealth"] = stealth;
        return ServerCatalog.Parse(JsonSerializer.Serialize(new { countries = new[] { "KR" }, servers = new[] { server } })).Servers.Single();
    }

    public static string TempFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "valsazo-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}

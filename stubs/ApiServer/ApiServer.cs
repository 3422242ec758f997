// A stand-in for the operator's API (shared/api.md): POST /v1/register and GET /v1/latest over HTTPS on 127.0.0.1.
// It does the real work the protocol describes (bearer key, address pool, rate limit, plan check, stealth id), so
// the program's Provisioner and Updates can be tested against it in-process or by hand from the command line.

using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http.Features;

namespace ValsaZo.Stubs;

/// <summary>
/// A code's plan. Until and Renews are Unix seconds, DataLeft and DataTotal are bytes; null means no end date,
/// no data cap or no renewal date.
/// </summary>
public sealed record Plan(long? Until, long? DataLeft, long? DataTotal, long? Renews, int Devices = 1, bool Blocked = false);

public sealed class ApiServer : IAsyncDisposable
{
    private const string Dns = "10.66.0.1";

    // Web defaults give camelCase names; nulls are written, as the account block needs them.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly string apiKey;
    private readonly string serverPublicKey;
    private readonly string latestVersion;
    private readonly int poolSize;
    private readonly int perMinute;
    private readonly bool stealth;
    private readonly Dictionary<string, string> pages;

    // One lock guards all the state below; requests are few and short.
    private readonly object gate = new();
    private readonly Dictionary<string, Plan> plans = new();
    private readonly Dictionary<string, Queue<long>> attempts = new();
    private readonly Dictionary<string, HashSet<string>> devices = new();
    private readonly Dictionary<string, string> stealthIds = new();
    private readonly Dictionary<string, string> addresses = new();

    private WebApplication? app;
    private X509Certificate2? ownCertificate;

    private ApiServer(string apiKey, string serverPublicKey, string latestVersion, int poolSize, int perMinute,
        IReadOnlyDictionary<string, string>? pages, bool stealth)
    {
        this.apiKey = apiKey;
        this.serverPublicKey = serverPublicKey;
        this.latestVersion = latestVersion;
        this.poolSize = poolSize;
        this.perMinute = perMinute;
        this.stealth = stealth;
        // The default pages are stand-in addresses: nothing is served there, they only have the shape of real ones.
        this.pages = pages is null
            ? new[] { "ko", "en", "zh", "vi" }.ToDictionary(lang => lang, lang => $"https://localhost/download/{lang}")
            : new Dictionary<string, string>(pages);
    }

    /// <summary>The port actually bound.</summary>
    public int Port { get; private set; }

    /// <summary>The served certificate as PEM, as a catalog's apiCert holds it.</summary>
    public string CertificatePem { get; private set; } = "";

    /// <summary>
    /// Starts Kestrel with HTTPS on 127.0.0.1:port (0 picks a free port), serving the given certificate, which must
    /// carry its private key, or a self-signed one for localhost made now.
    /// </summary>
    public static async Task<ApiServer> Start(int port, string apiKey, string serverPublicKey, string latestVersion,
        X509Certificate2? certificate = null, int poolSize = 200, int perMinute = 10,
        IReadOnlyDictionary<string, string>? pages = null, bool stealth = true)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(port);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(port, 65535);
        ArgumentException.ThrowIfNullOrEmpty(apiKey);
        ArgumentException.ThrowIfNullOrEmpty(serverPublicKey);
        ArgumentException.ThrowIfNullOrEmpty(latestVersion);
        ArgumentOutOfRangeException.ThrowIfNegative(poolSize);
        // The pool stays inside 10.66.0.0/16, its last address being 10.66.255.254.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(poolSize, 65533);
        ArgumentOutOfRangeException.ThrowIfNegative(perMinute);
        if (certificate is { HasPrivateKey: false })
            throw new ArgumentException("The certificate must carry its private key.", nameof(certificate));

        var server = new ApiServer(apiKey, serverPublicKey, latestVersion, poolSize, perMinute, pages, stealth);
        if (certificate is null)
            certificate = server.ownCertificate = MakeSelfSigned();
        server.CertificatePem = certificate.ExportCertificatePem();

        // The empty builder reads no settings files or environment variables, so nothing outside this call can
        // change what is served or where.
        var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
        builder.WebHost.UseKestrelCore().ConfigureKestrel(kestrel =>
            kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
        builder.Logging.AddConsole().SetMinimumLevel(LogLevel.Warning);
        // The host must not take over Ctrl+C: in a test run that belongs to the test host, and Program handles its own.
        builder.Services.AddSingleton<IHostLifetime, QuietLifetime>();

        var app = builder.Build();
        app.Run(server.Handle);
        try
        {
            await app.StartAsync();
        }
        catch
        {
            await app.DisposeAsync();
            server.ownCertificate?.Dispose();
            throw;
        }
        server.app = app;

        var address = app.Services.GetRequiredService<IServer>().Features.GetRequiredFeature<IServerAddressesFeature>()
            .Addresses.Single();
        server.Port = new Uri(address).Port;
        return server;
    }

    /// <summary>
    /// Gives a code its plan, or replaces it. This is the only way a code gets a plan: no file, flag, environment
    /// variable or command-line option grants one, so every other code is refused as bad_code, as the real API does.
    /// </summary>
    public void Grant(string code, Plan plan)
    {
        ArgumentException.ThrowIfNullOrEmpty(code);
        ArgumentNullException.ThrowIfNull(plan);
        lock (gate)
            plans[code] = plan;
    }

    public async ValueTask DisposeAsync()
    {
        var running = Interlocked.Exchange(ref app, null);
        if (running is null)
            return;
        await running.StopAsync();
        await running.DisposeAsync();
        ownCertificate?.Dispose();
    }

    /// <summary>
    /// Re-imports a certificate so that its private key is a stored one: Windows' TLS cannot use the ephemeral keys
    /// that certificate creation and PEM loading give. Elsewhere it is harmless.
    /// </summary>
    internal static X509Certificate2 WithStoredKey(X509Certificate2 certificate)
    {
        using (certificate)
            return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null);
    }

    private static X509Certificate2 MakeSelfSigned()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        var now = DateTimeOffset.UtcNow;
        return WithStoredKey(request.CreateSelfSigned(now.AddMinutes(-5), now.AddYears(1)));
    }

    private async Task Handle(HttpContext context)
    {
        var request = context.Request;
        if (request.Headers.Authorization.ToString() != "Bearer " + apiKey)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            context.Response.Headers.WWWAuthenticate = "Bearer";
            return;
        }

        if (HttpMethods.IsPost(request.Method) && request.Path == "/v1/register")
            await Register(context);
        else if (HttpMethods.IsGet(request.Method) && request.Path == "/v1/latest")
            await context.Response.WriteAsJsonAsync(new Latest(latestVersion, pages), Json);
        else
            context.Response.StatusCode = StatusCodes.Status404NotFound;
    }

    private async Task Register(HttpContext context)
    {
        RegisterRequest? body;
        try
        {
            body = await JsonSerializer.DeserializeAsync<RegisterRequest>(context.Request.Body, Json);
        }
        catch (JsonException)
        {
            body = null;
        }
        var publicKey = body?.PublicKey is { } text ? CanonicalKey(text) : null;
        if (body is null || string.IsNullOrWhiteSpace(body.Code) || publicKey is null)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        var (status, answer) = Decide(body.Code, publicKey);
        context.Response.StatusCode = status;
        if (answer is not null)
            await context.Response.WriteAsJsonAsync(answer, answer.GetType(), Json);
    }

    /// <summary>The register decision, in the order api.md gives: rate limit, plan check, address, answer.</summary>
    private (int Status, object? Answer) Decide(string code, string publicKey)
    {
        lock (gate)
        {
            // Every attempt counts, refused ones too, so that guessing codes is slowed as much as using one.
            var now = Environment.TickCount64;
            if (!attempts.TryGetValue(code, out var times))
                attempts[code] = times = new Queue<long>();
            while (times.Count > 0 && now - times.Peek() >= 60_000)
                times.Dequeue();
            times.Enqueue(now);
            if (times.Count > perMinute)
                return (StatusCodes.Status429TooManyRequests, null);

            if (!plans.TryGetValue(code, out var plan))
                return (StatusCodes.Status403Forbidden, new Refusal("bad_code", null));
            var account = new AccountInfo(plan.Until, plan.DataLeft, plan.DataTotal, plan.Renews);
            if (!devices.TryGetValue(code, out var keys))
                devices[code] = keys = new HashSet<string>();
            var problem =
                plan.Blocked ? "blocked"
                : plan.Until is { } until && until <= DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? "expired"
                : plan.DataLeft is <= 0 ? "data_limit"
                : !keys.Contains(publicKey) && keys.Count >= plan.Devices ? "device_limit"
                : null;
            if (problem is not null)
                return (StatusCodes.Status403Forbidden, new Refusal(problem, account));

            if (!addresses.TryGetValue(publicKey, out var address))
            {
                if (addresses.Count >= poolSize)
                    return (StatusCodes.Status503ServiceUnavailable, null);
                // Addresses are given out in order from 10.66.0.2, counting on past .255 should the pool be large.
                var host = (10u << 24 | 66u << 16) + 2u + (uint)addresses.Count;
                address = $"{host >> 24}.{host >> 16 & 255}.{host >> 8 & 255}.{host & 255}/32";
                addresses[publicKey] = address;
            }
            keys.Add(publicKey);

            string? stealthId = null;
            if (stealth && !stealthIds.TryGetValue(code, out stealthId))
                stealthIds[code] = stealthId = Guid.NewGuid().ToString();
            return (StatusCodes.Status200OK, new Registered(address, Dns, serverPublicKey, stealthId, account));
        }
    }

    /// <summary>
    /// The key in one spelling, so that one key always finds its address; null unless it is base64 of 32 bytes.
    /// </summary>
    private static string? CanonicalKey(string text)
    {
        var bytes = new byte[32];
        return Convert.TryFromBase64String(text, bytes, out var written) && written == 32
            ? Convert.ToBase64String(bytes)
            : null;
    }

    private sealed record RegisterRequest(string? Code, string? PublicKey);

    private sealed record AccountInfo(long? Until, long? DataLeft, long? DataTotal, long? Renews);

    private sealed record Registered(string Address, string Dns, string ServerPublicKey,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? StealthId, AccountInfo Account);

    // bad_code has no account, so the account is left out rather than written as null.
    private sealed record Refusal(string Problem,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] AccountInfo? Account);

    private sealed record Latest(string Version, Dictionary<string, string> Pages);

    private sealed class QuietLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}

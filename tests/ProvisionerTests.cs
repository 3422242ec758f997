using ValsaZo.Stubs;

namespace ValsaZo.Tests;

/// <summary>
/// The sign-up code, registration with the operator's API and the update offer, through the
/// program's own code against stubs/ApiServer on a loopback port.
/// </summary>
public class ProvisionerTests : IAsyncLifetime
{
    private const string Code = "PL-ABCDEFGH";
    private readonly string serverKey = TestCatalog.NewKey();
    private readonly System.Security.Cryptography.X509Certificates.X509Certificate2 certificate = TestCatalog.Certificate();
    private readonly string folder = TestCatalog.TempFolder();
    private ApiServer api = null!;

    public async Task InitializeAsync()
    {
        L.Use("en");
        Account.AccountFile = Path.Combine(folder, "account.dpapi");
        Updates.UpdatesFile = Path.Combine(folder, "updates.json");
        api = await Start();
    }

    public async Task DisposeAsync() => await api.DisposeAsync();

    private Task<ApiServer> Start(int poolSize = 200, IReadOnlyDictionary<string, string>? pages = null) =>
        ApiServer.Start(0, TestCatalog.ApiKey, serverKey, "1.2.0", certificate, poolSize, pages: pages);

    private CatalogServer Server(ApiServer at, string? key = null, string? pem = null) =>
        TestCatalog.Server("127.0.0.1", at.Port, key ?? serverKey, pem ?? at.CertificatePem);

    private ProfileStore NewStore() => new(TestCatalog.TempFolder());

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    [Fact]
    public void CodeCardKeepsTheCodeAcrossRuns()
    {
        Assert.True(Account.NeedsCode);
        var normalized = Account.Normalize(" pl-abcd efgh ");
        Assert.Equal(Code, normalized);
        Assert.Equal(Code, Account.Normalize("ＰＬ－ＡＢＣＤ－ＥＦＧＨ"));
        Assert.Equal("", Account.Normalize("ABCDEFGH"));
        Account.SetCode(normalized);
        // A new run reads the stored code back.
        Account.AccountFile = Account.AccountFile;
        Assert.Equal((Code, false, "", "PL-ABCD-EFGH"), (Account.Code, Account.NeedsCode, Account.Problem, Account.Format(Account.Code)));
        Assert.DoesNotContain("ABCDEFGH", File.ReadAllText(Account.AccountFile));
    }

    [Fact]
    public void EachProblemHasItsMessage()
    {
        Assert.Equal(
            [L.ErrCodeRequired, L.ErrBadCode, L.ErrExpired, L.ErrBlocked, L.ErrDeviceLimit, L.ErrDataLimitNodate],
            new[] { "code_required", "bad_code", "expired", "blocked", "device_limit", "data_limit" }.Select(Account.Message));
        var renews = new DateTimeOffset(2027, 2, 1, 12, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds();
        Account.Answered("data_limit", new Account.Plan(null, 0, 1000, renews));
        Assert.Equal(L.ErrDataLimit(DateTimeOffset.FromUnixTimeSeconds(renews).ToLocalTime().ToString("d")), Account.Message("data_limit"));
    }

    [Fact]
    public async Task PrepareRegistersAndSavesTheProfileThenReusesItsKey()
    {
        var gib = 1L << 30;
        api.Grant(Code, new Plan(Now + 30 * 86400, 40 * gib, 50 * gib, Now + 10 * 86400));
        Account.SetCode(Code);
        var store = NewStore();
        var server = Server(api);

        var profile = await Provisioner.Prepare(server, store);
        Assert.Contains("Address = 10.66.0.2/32", profile.Config);
        Assert.Contains("PublicKey = " + serverKey, profile.Config);
        Assert.Equal((server.Id, server.Endpoint, L.RoutingAll), (profile.Server, profile.Endpoint, profile.Routing));
        Assert.True(Guid.TryParse(profile.StealthId, out _));
        Assert.Equal([profile], store.Load());
        Assert.StartsWith("Plan ends: ", Account.Until);
        Assert.StartsWith("Data left: 40.0 GB of 50.0 GB", Account.DataLine);
        Assert.False(Account.DataLow);

        // The same device registers again with its saved key, so it keeps its id and address.
        var again = await Provisioner.Prepare(server, store);
        Assert.Equal(profile, again);
    }

    [Fact]
    public async Task RefusedPlansStopWithTheProblemKept()
    {
        await Assert.ThrowsAsync<Provisioner.Refused>(() => Provisioner.Prepare(Server(api), NewStore()));
        Assert.Equal("code_required", Account.Problem);

        Account.SetCode(Code);
        var refused = await Assert.ThrowsAsync<Provisioner.Refused>(() => Provisioner.Prepare(Server(api), NewStore()));
        Assert.Equal(("bad_code", L.ErrBadCode), (Account.Problem, refused.Message));

        api.Grant(Code, new Plan(Now - 60, null, null, null));
        await Assert.ThrowsAsync<Provisioner.Refused>(() => Provisioner.Prepare(Server(api), NewStore()));
        Assert.Equal("expired", Account.Problem);
        Assert.Equal(L.AccountUntil(DateTimeOffset.FromUnixTimeSeconds(Now - 60).ToLocalTime().ToString("d")), Account.Until);
    }

    [Fact]
    public async Task EachFailureOfTheApiHasItsMessage()
    {
        Account.SetCode(Code);
        api.Grant(Code, new Plan(null, null, null, null, Devices: 5));
        await using var small = await Start(poolSize: 1);
        small.Grant(Code, new Plan(null, null, null, null, Devices: 5));
        await Provisioner.Prepare(Server(small), NewStore());
        var closed = Server(api) with { ApiPort = FreePort() };

        var cases = new (CatalogServer Server, string Message)[]
        {
            (Server(api, pem: TestCatalog.Certificate().ExportCertificatePem()), L.ErrCert),
            (closed, L.ErrUnreachable),
            (Server(small), L.ErrFull),
            (Server(api, key: TestCatalog.NewKey()), L.ErrMismatch),
        };
        foreach (var (server, message) in cases)
            Assert.Equal(message, (await Assert.ThrowsAnyAsync<Provisioner.Failure>(() => Provisioner.Prepare(server, NewStore()))).Message);
    }

    private static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task LatestVersionIsOfferedOnceAWeekWithTheRightPage()
    {
        await using var api = await Start(pages: new Dictionary<string, string>
        {
            ["en"] = "https://example.com/en", ["zh"] = "https://example.com/zh", ["vi"] = "http://example.com/vi",
        });
        await Provisioner.Latest(Server(api));
        Assert.Equal("1.2.0", Updates.Due("1.0.0", Now));
        Assert.Equal("", Updates.Due("1.2.0", Now));

        Updates.Asked("1.2.0", Now);
        Assert.Equal("", Updates.Due("1.0.0", Now + 86400));
        Assert.Equal("1.2.0", Updates.Due("1.0.0", Now + 7 * 86400));

        // Only https pages are kept, and English stands in for a language without one.
        Assert.Equal(("https://example.com/zh", "https://example.com/en", "https://example.com/en"), (Updates.Page("zh"), Updates.Page("vi"), Updates.Page("ko")));
    }
}

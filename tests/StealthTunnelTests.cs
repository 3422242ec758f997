using System.Text.Json;

namespace ValsaZo.Tests;

/// <summary>
/// Checks the engine config that StealthTunnel.Start feeds to Xray. The engine itself is a Windows
/// program, so only the config it would receive is tested here.
/// </summary>
public class StealthTunnelTests
{
    private const string StealthId = "6f1c2a3b-4d5e-4f60-8a7b-9c0d1e2f3a4b";
    private const string PublicKey = "AbCdEfGhIjKlMnOpQrStUvWxYz0123456789-_AbCdE";
    private const int SocksPort = 41237;
    private const string User = "probeUser7", Password = "probeSecret9";

    private static CatalogServer Server() => TestCatalog.Server("kr1.example.net", 8443, TestCatalog.NewKey(), TestCatalog.Certificate().ExportCertificatePem(), new
    {
        port = 443, publicKey = PublicKey, shortId = "0a1b2c3d",
        serverName = "www.example.com", fingerprint = "firefox", flow = "xtls-rprx-vision",
    });

    private static JsonDocument Config(out CatalogServer server)
    {
        server = Server();
        var profile = new Profile("pl0123456789ab", "Seoul 1", "", server.Id, StealthId, "kr1.example.net:51820", "0.0.0.0/0");
        return JsonDocument.Parse(StealthTunnel.Config(server, profile, SocksPort, User, Password));
    }

    private static JsonElement Tagged(JsonElement list, string tag) =>
        list.EnumerateArray().Single(item => item.GetProperty("tag").GetString() == tag);

    private static string[] Strings(JsonElement rule, string name) =>
        rule.TryGetProperty(name, out var value) ? value.EnumerateArray().Select(item => item.GetString()!).ToArray() : [];

    [Fact]
    public void ProxyOutboundCarriesTheServersRealitySettingsAndTheProfilesId()
    {
        using var config = Config(out var server);
        var outbounds = config.RootElement.GetProperty("outbounds");
        // The first outbound is the engine's default, so it must be the tunnel.
        var proxy = outbounds[0];
        Assert.Equal("proxy", proxy.GetProperty("tag").GetString());
        Assert.Equal("vless", proxy.GetProperty("protocol").GetString());
        var target = proxy.GetProperty("settings").GetProperty("vnext").EnumerateArray().Single();
        Assert.Equal(server.Host, target.GetProperty("address").GetString());
        Assert.Equal(server.Stealth!.Port, target.GetProperty("port").GetInt32());
        var user = target.GetProperty("users").EnumerateArray().Single();
        Assert.Equal(StealthId, user.GetProperty("id").GetString());
        Assert.Equal("none", user.GetProperty("encryption").GetString());
        Assert.Equal("xtls-rprx-vision", user.GetProperty("flow").GetString());
        var stream = proxy.GetProperty("streamSettings");
        Assert.Equal("tcp", stream.GetProperty("network").GetString());
        Assert.Equal("reality", stream.GetProperty("security").GetString());
        var reality = stream.GetProperty("realitySettings");
        Assert.Equal("www.example.com", reality.GetProperty("serverName").GetString());
        Assert.Equal("firefox", reality.GetProperty("fingerprint").GetString());
        Assert.Equal(PublicKey, reality.GetProperty("publicKey").GetString());
        Assert.Equal("0a1b2c3d", reality.GetProperty("shortId").GetString());
    }

    [Fact]
    public void SocksInboundListensOnLoopbackWithOnlyTheStartsAccount()
    {
        using var config = Config(out _);
        var socks = Tagged(config.RootElement.GetProperty("inbounds"), "socks-in");
        Assert.Equal("socks", socks.GetProperty("protocol").GetString());
        Assert.Equal("127.0.0.1", socks.GetProperty("listen").GetString());
        Assert.Equal(SocksPort, socks.GetProperty("port").GetInt32());
        var settings = socks.GetProperty("settings");
        Assert.Equal("password", settings.GetProperty("auth").GetString());
        var account = settings.GetProperty("accounts").EnumerateArray().Single();
        Assert.Equal(User, account.GetProperty("user").GetString());
        Assert.Equal(Password, account.GetProperty("pass").GetString());
    }

    [Fact]
    public void RoutingSplitsTrafficAndDnsAsTheScopeTextPromises()
    {
        using var config = Config(out _);
        var rules = config.RootElement.GetProperty("routing").GetProperty("rules").EnumerateArray().ToList();
        string Outbound(JsonElement rule) => rule.GetProperty("outboundTag").GetString()!;
        JsonElement Only(Func<JsonElement, bool> match) => rules.Single(match);

        // The probe's own connection must never take a direct path, so its rule comes first.
        Assert.Equal(new[] { "socks-in" }, Strings(rules[0], "inboundTag"));
        Assert.Equal("proxy", Outbound(rules[0]));

        var systemDns = Only(rule => Strings(rule, "inboundTag").SequenceEqual(["tun-in"]));
        Assert.Equal("53", systemDns.GetProperty("port").GetString());
        Assert.Equal("dns-out", Outbound(systemDns));

        Assert.Equal("block", Outbound(Only(rule => Strings(rule, "ip").Contains("::/0"))));
        Assert.Equal("direct", Outbound(Only(rule => Strings(rule, "domain").Contains("geosite:cn"))));
        Assert.Equal("direct", Outbound(Only(rule => Strings(rule, "ip").Contains("geoip:cn"))));

        // The engine's own lookups: the Chinese resolver directly, every other one through the
        // server. The specific rule must come before the general one to take effect.
        var dnsRules = rules.Where(rule => Strings(rule, "inboundTag").SequenceEqual(["dns-internal"])).ToList();
        Assert.Equal(2, dnsRules.Count);
        Assert.Equal(new[] { "223.5.5.5" }, Strings(dnsRules[0], "ip"));
        Assert.Equal("direct", Outbound(dnsRules[0]));
        Assert.False(dnsRules[1].TryGetProperty("ip", out _));
        Assert.Equal("proxy", Outbound(dnsRules[1]));
        var resolvers = config.RootElement.GetProperty("dns").GetProperty("servers").EnumerateArray()
            .Select(item => item.GetProperty("address").GetString()!).ToArray();
        Assert.Equal(new[] { "223.5.5.5", "1.1.1.1" }, resolvers);

        // Whatever no rule above claimed goes through the tunnel.
        var last = rules[^1];
        Assert.Equal("tcp,udp", last.GetProperty("network").GetString());
        Assert.Equal("proxy", Outbound(last));
    }
}

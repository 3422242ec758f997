namespace ValsaZo.Tests;

/// <summary>Importing, renaming and deleting WireGuard configs, and the rules an import must pass.</summary>
public class ProfileTests
{
    private static readonly string PrivateKey = TestCatalog.NewKey(), PublicKey = TestCatalog.NewKey();

    private static string Config(string allowed = "0.0.0.0/0, ::/0") => $"""
        # Exported from the server
        [Interface]
        PrivateKey = {PrivateKey}
        Address = 10.66.0.7/32, fd00::7/128
        DNS = 10.66.0.1
        MTU = 1420

        [Peer]
        PublicKey = {PublicKey}
        Endpoint = [2001:db8::1]:51820
        AllowedIPs = {allowed}
        PersistentKeepalive = 25
        """;

    [Fact]
    public void ImportReadsAConfFileIntoAProfile()
    {
        L.Use("en");
        var file = Path.Combine(TestCatalog.TempFolder(), " Tokyo\tHome .conf");
        File.WriteAllText(file, Config().Replace("\n", "\r\n"));
        // As ImportProfile reads it: the file's text under its name, with no id yet.
        var profile = ConfigValidator.Parse(File.ReadAllText(file), Path.GetFileNameWithoutExtension(file), null);
        Assert.Matches("^pl[a-f0-9]{12}$", profile.Id);
        Assert.Equal(("TokyoHome", "", ""), (profile.Name, profile.Server, profile.StealthId));
        Assert.Equal("[2001:db8::1]:51820", profile.Endpoint);
        Assert.Equal(L.RoutingAll, profile.Routing);
    }

    [Theory]
    [InlineData("0.0.0.0/0, ::/0", nameof(L.RoutingAll))]
    [InlineData("0.0.0.0/0", nameof(L.RoutingIpv4))]
    [InlineData("10.0.0.0/8, 192.168.1.0/24", nameof(L.RoutingSome))]
    public void RoutingSaysWhatTheTunnelCarries(string allowed, string expected)
    {
        L.Use("en");
        Assert.Equal(Text(expected), ConfigValidator.Parse(Config(allowed), "x", null).Routing);
    }

    private static string Text(string row) => (string)typeof(L).GetProperty(row)!.GetValue(null)!;

    [Theory]
    [InlineData("MTU = 1420", "MTU = 1420\n# " + "padding", nameof(L.ErrConfigSize))]
    [InlineData("MTU = 1420", "MTU 1420", nameof(L.ErrConfigFormat))]
    [InlineData("# Exported from the server", "[Peer]", nameof(L.ErrInterfaceOnce))]
    [InlineData("[Peer]", "[Interface]", nameof(L.ErrInterfaceOnce))]
    [InlineData("[Peer]", "[Wireguard]", nameof(L.ErrSection))]
    [InlineData("MTU = 1420", "MTU = 1420\nMTU = 1280", nameof(L.ErrConfigDuplicate))]
    [InlineData("MTU = 1420", "PostUp = calc.exe", nameof(L.ErrConfigUnsupported))]
    [InlineData("MTU = 1420", "Table = off", nameof(L.ErrConfigUnsupported))]
    [InlineData("DNS = 10.66.0.1", "DNS = 10.66.0.1\nPresharedKey = c2hvcnQ=", nameof(L.ErrConfigUnsupported))]
    [InlineData("PersistentKeepalive = 25", "PresharedKey = c2hvcnQ=", nameof(L.ErrKeyFormat))]
    [InlineData("10.66.0.7/32", "10.66.0.7/33", nameof(L.ErrCidr))]
    [InlineData("10.66.0.7/32", "10.66.7/32", nameof(L.ErrCidr))]
    [InlineData("[2001:db8::1]:51820", "2001:db8::1:51820", nameof(L.ErrEndpoint))]
    [InlineData("[2001:db8::1]:51820", "vpn.example.com:0", nameof(L.ErrEndpoint))]
    [InlineData("MTU = 1420", "MTU = 70000", nameof(L.ErrNumbers))]
    [InlineData("PersistentKeepalive = 25", "PersistentKeepalive = -1", nameof(L.ErrNumbers))]
    [InlineData("DNS = 10.66.0.1", "DNS = dns.example.com", nameof(L.ErrDns))]
    [InlineData("Address = 10.66.0.7/32, fd00::7/128", "", nameof(L.ErrRequired))]
    [InlineData("Endpoint = [2001:db8::1]:51820", "", nameof(L.ErrPeerFieldsWin))]
    public void ABrokenRuleIsRefusedWithItsMessage(string find, string replace, string expected)
    {
        L.Use("en");
        var config = Config().Replace(find, replace);
        // The size rule gets a config just past 128 KB.
        if (expected == nameof(L.ErrConfigSize)) config += new string('x', 131072);
        Assert.Equal(Text(expected), Assert.Throws<FormatException>(() => ConfigValidator.Parse(config, "x", null)).Message);
    }

    [Theory]
    [InlineData("PL0123456789ab", "", "", nameof(L.ErrProfileId))]
    [InlineData("pl0123456789ab", "KR_Seoul", "", nameof(L.ErrServerId))]
    [InlineData("pl0123456789ab", "kr-seoul-1", "not-a-uuid", nameof(L.ErrStealthId))]
    public void IdsThatReachServicesAndPathsAreChecked(string id, string server, string stealthId, string expected)
    {
        L.Use("en");
        Assert.Equal(Text(expected), Assert.Throws<FormatException>(() => ConfigValidator.Parse(Config(), "x", id, server, stealthId)).Message);
    }

    [Fact]
    public void StoreKeepsProfilesEncryptedAndRenameAndDeleteReplaceThem()
    {
        var folder = TestCatalog.TempFolder();
        var store = new ProfileStore(folder);
        var first = ConfigValidator.Parse(Config(), "First", null, "kr-seoul-1", Guid.NewGuid().ToString());
        var second = ConfigValidator.Parse(Config("0.0.0.0/0"), "Second", null);
        store.Save(first);
        store.Save(second);
        Assert.Equal(new[] { first, second }.OrderBy(p => p.Id), store.Load().OrderBy(p => p.Id));
        Assert.All(Directory.GetFiles(folder), file => Assert.DoesNotContain(PrivateKey, File.ReadAllText(file)));

        // As RenameProfile does it: the same config under a new name, keeping id, server and stealth id.
        var renamed = ConfigValidator.Parse(first.Config, "Renamed", first.Id, first.Server, first.StealthId);
        store.Save(renamed);
        Assert.Equal(new[] { renamed, second }.OrderBy(p => p.Id), new ProfileStore(folder).Load().OrderBy(p => p.Id));

        store.Delete(second);
        Assert.Equal([renamed], store.Load());
    }

    [Fact]
    public void StoreIsEmptyWithoutAFolderAndThrowsWhenItCannotRead()
    {
        var folder = Path.Combine(TestCatalog.TempFolder(), "Profiles");
        Assert.Empty(new ProfileStore(folder).Load());
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, "pl0123456789ab.dpapi"), new byte[64]);
        Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => new ProfileStore(folder).Load());
    }
}

/*
 * Reads a server list from an embedded JSON resource, checks every field, and exposes the result
 * as read-only lists of countries and servers; Load turns any failure into a catalog with three
 * countries and no servers. Parse reads the "countries" array and then the "servers" array,
 * building each record through Server, which calls Localized for name and city and Stealth for the
 * optional stealth block; bad input throws FormatException. The JSON text is kept so
 * InCurrentLanguage can parse it again. ServerFailover tries candidate servers in priority order
 * until one attempt completes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ValsaZo;

public sealed record CatalogServer(string Id, string Country, string City, string Name, string Host,
    int WgPort, int ApiPort, string ServerPublicKey, string ApiKey, string ApiCert,
    StealthSettings? Stealth = null)
{
    public string Endpoint => $"{Host}:{WgPort}";
    /// <summary>
    /// Appends " · City" to the L.CountryName result only when City is non-empty and differs from
    /// Name; for example, City "Seoul" with Name "Seoul" leaves only the country part.
    /// </summary>
    public string Place => L.CountryName(Country)
        + (City.Length == 0 || City == Name ? "" : " · " + City);
    /// <summary>
    /// Defaults to Name unless the parser sets it through init.
    /// </summary>
    public string EnglishName { get; init; } = Name;
    /// <summary>
    /// Defaults to 100; lower values come first in In and in ServerFailover.Connect.
    /// </summary>
    public int Priority { get; init; } = 100;
}

public sealed record StealthSettings(
    int Port,
    string PublicKey,
    string ShortId,
    string ServerName,
    string Fingerprint,
    string Flow);

public sealed class ServerCatalog
{
    public IReadOnlyList<string> Countries { get; }
    public IReadOnlyList<CatalogServer> Servers { get; }
    private ServerCatalog(List<string> countries, List<CatalogServer> servers)
    { Countries = countries; Servers = servers; }
    /// <summary>
    /// Holds the JSON that Parse was given; it stays null for Empty, so InCurrentLanguage returns
    /// that instance unchanged.
    /// </summary>
    private string? source;
    public static ServerCatalog Empty => new(["KR", "JP", "US"], []);

    /// <summary>
    /// Copies the whole embedded "servers.json" resource into memory, or throws
    /// FileNotFoundException when the resource is absent.
    /// </summary>
    public static byte[] BundledBytes()
    {
        using Stream stream = typeof(ServerCatalog).Assembly.GetManifestResourceStream("servers.json")
            ?? throw new FileNotFoundException("servers.json");
        using MemoryStream buffer = new();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    public static ServerCatalog Load()
    {
        // A missing resource, malformed JSON or a failed field check all end in the catch and
        // yield Empty.
        try
        {
            byte[] data = BundledBytes();
            string text = new StreamReader(new MemoryStream(data)).ReadToEnd();
            return Parse(text);
        }
        catch { return Empty; }
    }

    public static ServerCatalog Parse(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;
        List<string> countries = [];
        List<CatalogServer> servers = [];
        HashSet<string> ids = [];
        if (root.TryGetProperty("countries", out JsonElement rawCountries))
            foreach (JsonElement item in rawCountries.EnumerateArray())
            {
                string country = item.GetString() ?? "";
                // Uses \A and \z rather than ^ and $, so a trailing newline cannot slip past the
                // two-uppercase-letter check.
                if (!Regex.IsMatch(country, @"\A[A-Z]{2}\z"))
                    throw new FormatException("country " + country);
                // Repeated codes are dropped, and the first-appearance order is kept.
                if (!countries.Contains(country)) countries.Add(country);
            }

        if (root.TryGetProperty("servers", out JsonElement rawServers))
            foreach (JsonElement item in rawServers.EnumerateArray())
            {
                CatalogServer server = Server(item);
                if (!ids.Add(server.Id)) throw new FormatException("duplicate server " + server.Id);
                // A server whose country is not listed appends that country after the listed ones;
                // countries ["KR"] plus a server in "DE" gives ["KR","DE"].
                if (!countries.Contains(server.Country)) countries.Add(server.Country);
                servers.Add(server);
            }
        return new ServerCatalog(countries, servers) { source = json };
    }

    /// <summary>
    /// Server resolves name and city through L.Pick during parsing, so parsing the stored JSON
    /// again rebuilds those values anew.
    /// </summary>
    public ServerCatalog InCurrentLanguage() => source is null ? this : Parse(source);

    private static CatalogServer Server(JsonElement item)
    {
        // Required string field: a JSON null throws FormatException, and GetProperty throws when
        // the key is missing.
        string Text(string name) => item.GetProperty(name).GetString() ?? throw new FormatException(name);
        string id = Text("id"), country = Text("country"), host = Text("host"),
            serverKey = Text("serverPublicKey"), apiKey = Text("apiKey"), apiCert = Text("apiCert");
        Dictionary<string, string> names = Localized(item, "name", required: true);
        Dictionary<string, string> cities = Localized(item, "city", required: false);
        // Names.Safe keeps the name non-empty and at most 64 characters; the city gets no such
        // fallback or cut.
        string name = Names.Safe(L.Pick(names));
        string city = L.Pick(cities);
        int wgPort = item.GetProperty("wgPort").GetInt32();
        int apiPort = item.GetProperty("apiPort").GetInt32();
        if (!Regex.IsMatch(id, @"\A[a-z0-9-]{1,32}\z") ||
            !Regex.IsMatch(country, @"\A[A-Z]{2}\z") ||
            !Regex.IsMatch(host, @"\A[A-Za-z0-9.-]{1,253}\z") ||
            cities.Values.Any(value => value.Length > 32) ||
            wgPort is < 1 or > 65535 || apiPort is < 1 or > 65535 ||
            !Regex.IsMatch(apiKey, @"\A[A-Za-z0-9_-]{16,128}\z"))
            throw new FormatException("server " + id);
        // The WireGuard public key must decode to exactly 32 bytes; text that is not valid base64
        // already throws inside Convert.
        if (Convert.FromBase64String(serverKey).Length != 32)
            throw new FormatException("server key " + id);
        // The certificate is loaded only to prove the PEM holds a parseable X.509 certificate; the
        // record keeps the PEM string, so the object is disposed at once.
        X509Certificate2 certificate = X509CertificateLoader.LoadCertificate(CertificateDer(apiCert));
        certificate.Dispose();
        int priority = item.TryGetProperty("priority", out JsonElement rawPriority)
            ? rawPriority.GetInt32() : 100;
        // Accepts 0 through 1000 inclusive; the value defaults to 100 when the property is absent.
        if (priority is < 0 or > 1000) throw new FormatException("priority " + id);
        StealthSettings? stealth = item.TryGetProperty("stealth", out JsonElement rawStealth)
            ? Stealth(rawStealth, id) : null;
        return new CatalogServer(id, country, city, name, host, wgPort, apiPort, serverKey, apiKey, apiCert, stealth)
        {
            EnglishName = Names.Safe(names.GetValueOrDefault("en") ?? names.GetValueOrDefault("") ?? name),
            Priority = priority,
        };
    }

    /// <summary>
    /// A plain string is stored under key "", an object maps two-letter lowercase codes to strings,
    /// and null or absence gives an empty map; any other kind throws. A required field needs at
    /// least one entry, even an empty one after trimming.
    /// </summary>
    private static Dictionary<string, string> Localized(JsonElement item, string field, bool required)
    {
        Dictionary<string, string> result = [];
        if (item.TryGetProperty(field, out JsonElement value))
        {
            if (value.ValueKind == JsonValueKind.String)
                result[""] = Names.StripControl(value.GetString() ?? "").Trim();
            else if (value.ValueKind == JsonValueKind.Object)
                foreach (JsonProperty property in value.EnumerateObject())
                {
                    if (!Regex.IsMatch(property.Name, @"\A[a-z]{2}\z") ||
                        property.Value.ValueKind != JsonValueKind.String)
                        throw new FormatException(field + " " + property.Name);
                    result[property.Name] = Names.StripControl(property.Value.GetString()!).Trim();
                }
            else if (value.ValueKind != JsonValueKind.Null) throw new FormatException(field);
        }
        if (required && result.Count == 0) throw new FormatException(field);
        return result;
    }

    private static StealthSettings Stealth(JsonElement item, string id)
    {
        // Uses the fallback only when the property is absent; a JSON null value throws.
        string Text(string name, string fallback) => item.TryGetProperty(name, out JsonElement value)
            ? value.GetString() ?? throw new FormatException(name) : fallback;
        StealthSettings result = new(
            item.GetProperty("port").GetInt32(),
            Text("publicKey", ""),
            Text("shortId", ""),
            Text("serverName", ""),
            Text("fingerprint", "chrome"),
            Text("flow", "xtls-rprx-vision"));
        // Because PublicKey and ServerName default to "" and their patterns reject "", both are in
        // effect required. ShortId must be an even number of hex digits, at most 16. ServerName
        // needs at least two dot-separated labels, and no label may start or end with a hyphen.
        // Flow accepts only its default value.
        if (result.Port is < 1 or > 65535 ||
            !Regex.IsMatch(result.PublicKey, @"\A[A-Za-z0-9_-]{43}\z") ||
            !Regex.IsMatch(result.ShortId, @"\A([0-9a-f]{2}){0,8}\z") ||
            !Regex.IsMatch(result.ServerName, @"\A[A-Za-z0-9]([A-Za-z0-9-]*[A-Za-z0-9])?(\.[A-Za-z0-9]([A-Za-z0-9-]*[A-Za-z0-9])?)+\z") ||
            !Regex.IsMatch(result.Fingerprint, @"\A(chrome|firefox|safari|ios|android|edge)\z") ||
            result.Flow != "xtls-rprx-vision")
            throw new FormatException("stealth " + id);
        return result;
    }

    /// <summary>
    /// PemEncoding.Find takes the first PEM block in the text; any label other than CERTIFICATE is
    /// rejected, and the base64 body is returned as DER bytes.
    /// </summary>
    public static byte[] CertificateDer(string pem)
    {
        PemFields fields = System.Security.Cryptography.PemEncoding.Find(pem.AsSpan());
        if (pem[fields.Label] != "CERTIFICATE") throw new FormatException("certificate");
        return Convert.FromBase64String(pem[fields.Base64Data]);
    }

    /// <summary>
    /// Returns null when no server has that id.
    /// </summary>
    public CatalogServer? Find(string id) => Servers.FirstOrDefault(server => server.Id == id);
    /// <summary>
    /// OrderBy is stable, so servers with equal priority keep their catalog order.
    /// </summary>
    public IEnumerable<CatalogServer> In(string country) =>
        Servers.Where(server => server.Country == country).OrderBy(server => server.Priority);
}

public static class Names
{
    public static string StripControl(string value) =>
        new(value.Where(character => !char.IsControl(character)).ToArray());

    /// <summary>
    /// For example, "  \tTokyo\n " becomes "Tokyo", input that is blank after stripping becomes
    /// "WireGuard", and longer text is cut to 64 UTF-16 code units.
    /// </summary>
    public static string Safe(string input)
    {
        string safe = StripControl(input).Trim();
        return safe.Length == 0 ? "WireGuard" : safe[..Math.Min(safe.Length, 64)];
    }
}

public static class ServerFailover
{
    /// <summary>
    /// Connect rethrows this type at once instead of trying the next server.
    /// </summary>
    public sealed class CleanupFailure(Exception inner)
        : InvalidOperationException(L.AutoServerCleanupFailed, inner) { }

    public static async Task<CatalogServer> Connect(
        IEnumerable<CatalogServer> candidates, Func<CatalogServer, Task> attempt)
    {
        List<CatalogServer> ordered = candidates.OrderBy(server => server.Priority).ToList();
        // An empty candidate list fails before any attempt is made.
        if (ordered.Count == 0) throw new InvalidOperationException(L.NoServerYet);
        for (int index = 0; index < ordered.Count; ++index)
        {
            // Refused, CleanupFailure and cancellation propagate immediately. Other exceptions are
            // swallowed only while a later candidate remains, so an error from the last candidate
            // escapes unchanged.
            try { await attempt(ordered[index]); return ordered[index]; }
            catch (Provisioner.Refused) { throw; }
            catch (CleanupFailure) { throw; }
            catch (OperationCanceledException) { throw; }
            catch when (index + 1 < ordered.Count) { }
        }
        throw new InvalidOperationException(L.ErrPrepare);
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace ValsaZo;

/// <summary>
/// Received and Sent are byte totals over all peers. Handshake is the latest handshake time over
/// all peers, and 0 means none.
/// </summary>
public sealed record TunnelStatus(bool Running, long Received = 0, long Sent = 0, long Handshake = 0);

public sealed class TunnelManager
{
    /// <summary>
    /// The installed engine wins over the bundled copy. The value is null when neither file exists.
    /// </summary>
    public string? EnginePath => new[]
    {
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WireGuard", "wireguard.exe"),
        Path.Combine(AppContext.BaseDirectory, "engine", "wireguard.exe")
    }.FirstOrDefault(File.Exists);

    private string TunnelFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ValsaZo", "Tunnels");

    public bool IsRunning(string id)
    {
        try {
            // A missing service throws InvalidOperationException, which is reported as not
            // running.
            using var service = new System.ServiceProcess.ServiceController("WireGuardTunnel$" + id);
            return service.Status == System.ServiceProcess.ServiceControllerStatus.Running;
        } catch (InvalidOperationException) { return false; }
    }

    public bool Exists(string id)
    {
        try {
            using var service = new System.ServiceProcess.ServiceController("WireGuardTunnel$" + id);
            // Reading Status makes the controller throw when no such service exists.
            _ = service.Status; return true;
        } catch (InvalidOperationException) { return false; }
    }

    public async Task Start(Profile profile)
    {
        profile = ConfigValidator.Parse(profile.Config, profile.Name, profile.Id, profile.Server, profile.StealthId);
        var engine = EnginePath ?? throw new InvalidOperationException(L.ErrWgMissing);
        // Any existing service for this id is removed first, so the install does not collide with
        // it.
        if (Exists(profile.Id)) await Stop(profile.Id);
        var folder = new DirectoryInfo(TunnelFolder);
        // Creation is restricted to SYSTEM/Administrators; standard users cannot
        // write service inputs and services do not inherit caller-specific ACEs.
        folder.Create();
        var security = new System.Security.AccessControl.DirectorySecurity();
        // Inherited rules are discarded, so only the two rules below grant access.
        security.SetAccessRuleProtection(true, false);
        foreach (var account in new System.Security.Principal.WellKnownSidType[] {
                     System.Security.Principal.WellKnownSidType.LocalSystemSid,
                     System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid
                 })
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                new System.Security.Principal.SecurityIdentifier(account, null), System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
        folder.SetAccessControl(security);
        var path = Path.Combine(TunnelFolder, profile.Id + ".conf.dpapi");
        var plain = Encoding.UTF8.GetBytes(profile.Config);
        // Machine scope lets the service account decrypt the file. The plaintext bytes are zeroed
        // even if the write fails.
        try { File.WriteAllBytes(path, ProtectedData.Protect(plain, null, DataProtectionScope.LocalMachine)); } finally { CryptographicOperations.ZeroMemory(plain); }

        await StartWithCleanup(async () => {
            await Command(engine, ["/installtunnelservice", path]);
            // With demand start, the service does not start by itself at boot.
            await Command(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "sc.exe"), ["config", "WireGuardTunnel$" + profile.Id, "start=", "demand"]);
            // This waits up to 30 × 250 ms = 7.5 s for the service to run.
            for (var i = 0; i < 30; i++) {
                if (IsRunning(profile.Id)) return;
                await Task.Delay(250);
            }
            throw new InvalidOperationException(L.ErrTunnelNotStarted);
        }, () => Stop(profile.Id));
    }

    /// <summary>
    /// When start fails, stop runs as cleanup. If stop also fails, both exceptions are wrapped
    /// together; otherwise the original failure is rethrown.
    /// </summary>
    internal static async Task StartWithCleanup(Func<Task> start, Func<Task> stop)
    {
        try { await start(); } catch (Exception failure) {
            try { await stop(); } catch (Exception cleanup) { throw new ServerFailover.CleanupFailure(new AggregateException(failure, cleanup)); }
            throw;
        }
    }

    public async Task Stop(string id)
    {
        // Only "pl" plus 12 lowercase hex digits, such as "pl0123456789ab", may reach a service
        // name, command line or file path.
        if (!System.Text.RegularExpressions.Regex.IsMatch(id, "^pl[a-f0-9]{12}$")) throw new InvalidOperationException(L.ErrProfileInvalid);
        if (Exists(id)) {
            var engine = EnginePath ?? throw new InvalidOperationException(L.ErrWgMissingStop);
            await Command(engine, ["/uninstalltunnelservice", id]);
            // Confirm deletion instead of treating the uninstall command as success.
            for (var i = 0; i < 30 && Exists(id); i++) await Task.Delay(200);
            if (Exists(id)) throw new InvalidOperationException(L.ErrServiceStop);
        }
        File.Delete(Path.Combine(TunnelFolder, id + ".conf.dpapi"));
    }

    public async Task<TunnelStatus> Status(string id)
    {
        if (!IsRunning(id)) return new TunnelStatus(false);
        var engine = EnginePath;
        if (engine is null) return new TunnelStatus(true);
        var wg = Path.Combine(Path.GetDirectoryName(engine)!, "wg.exe");
        if (!File.Exists(wg)) return new TunnelStatus(true);
        try {
            var handshakes = await Command(wg, ["show", id, "latest-handshakes"]);
            var transfer = await Command(wg, ["show", id, "transfer"]);
            long latest = 0, rx = 0, tx = 0;
            // Each line reads "peer timestamp", and the largest timestamp is kept.
            foreach (var line in handshakes.Split('\n')) {
                var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2 && long.TryParse(parts[1], out var v)) latest = Math.Max(latest, v); // 0 = never handshook
            }
            foreach (var line in transfer.Split('\n')) {
                var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                // Each line reads "peer received sent", and the totals are summed over peers.
                if (parts.Length == 3 && long.TryParse(parts[1], out var r) && long.TryParse(parts[2], out var t)) { rx += r; tx += t; }
            }
            return new TunnelStatus(true, rx, tx, latest);
        } catch { return new TunnelStatus(true); }
    }
    private static async Task<string> Command(string file, string[] arguments)
    {
        var info = new ProcessStartInfo(file) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in arguments) info.ArgumentList.Add(a);
        using var process = Process.Start(info) ?? throw new InvalidOperationException(L.ErrEngineStart);
        // Both pipes are drained while the process runs, so a full buffer cannot block its exit.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        // After 20 s the process is killed and the call fails.
        try { await process.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token); }
        catch (OperationCanceledException) { try { process.Kill(); } catch { } throw new InvalidOperationException(L.ErrEngineTimeout); }
        await stderr;
        var output = await stdout;
        // Any nonzero exit code is a failure, and the stderr text is not included in the error.
        if (process.ExitCode != 0) throw new InvalidOperationException(L.ErrEngineFailed);
        return output;
    }
}

/// <summary>
/// One WireGuard configuration as the program keeps it. Server is the catalog server id, or empty
/// for an imported file; StealthId is empty when the server gave none. Endpoint and Routing are
/// read from the config so the server list can describe it.
/// </summary>
public sealed record Profile(string Id, string Name, string Config, string Server, string StealthId, string Endpoint, string Routing);

/// <summary>
/// Checks a WireGuard config before it is kept or handed to the tunnel service, which runs as
/// SYSTEM: anything the rows 111–126 of L's table name is refused with that row's text as the
/// FormatException's message.
/// </summary>
public static class ConfigValidator
{
    private static readonly string[] InterfaceKeys = ["PrivateKey", "Address", "DNS", "MTU", "ListenPort"];
    private static readonly string[] PeerKeys = ["PublicKey", "PresharedKey", "Endpoint", "AllowedIPs", "PersistentKeepalive"];

    public static Profile Parse(string config, string name, string? id, string server = "", string stealthId = "")
    {
        if (Encoding.UTF8.GetByteCount(config) > 131072) throw new FormatException(L.ErrConfigSize);
        // The id reaches a service name and file paths, so it follows TunnelManager.Stop's rule.
        id ??= "pl" + RandomNumberGenerator.GetHexString(12, lowercase: true);
        if (!System.Text.RegularExpressions.Regex.IsMatch(id, @"\Apl[a-f0-9]{12}\z")) throw new FormatException(L.ErrProfileId);
        if (server.Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(server, @"\A[a-z0-9-]{1,32}\z")) throw new FormatException(L.ErrServerId);
        if (stealthId.Length > 0 && !Guid.TryParseExact(stealthId, "D", out _)) throw new FormatException(L.ErrStealthId);

        var sections = new List<(string Name, Dictionary<string, string> Values)>();
        foreach (var raw in config.Split('\n'))
        {
            // Everything after # is a comment, as in WireGuard's own parser.
            var line = raw.Split('#')[0].Trim();
            if (line.Length == 0) continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                var section = line[1..^1].Trim();
                var isInterface = section.Equals("Interface", StringComparison.OrdinalIgnoreCase);
                if (!isInterface && !section.Equals("Peer", StringComparison.OrdinalIgnoreCase)) throw new FormatException(L.ErrSection);
                if (isInterface != (sections.Count == 0)) throw new FormatException(L.ErrInterfaceOnce);
                sections.Add((isInterface ? "Interface" : "Peer", new(StringComparer.OrdinalIgnoreCase)));
                continue;
            }
            var equals = line.IndexOf('=');
            if (equals <= 0 || sections.Count == 0) throw new FormatException(L.ErrConfigFormat);
            var key = line[..equals].Trim();
            var known = sections[^1].Name == "Interface" ? InterfaceKeys : PeerKeys;
            // Keys that run commands (PreUp, PostUp, PreDown, PostDown) and keys this validator
            // does not know are refused alike, since the service would act on them as SYSTEM.
            if (!known.Contains(key, StringComparer.OrdinalIgnoreCase)) throw new FormatException(L.ErrConfigUnsupported);
            if (!sections[^1].Values.TryAdd(key, line[(equals + 1)..].Trim())) throw new FormatException(L.ErrConfigDuplicate);
        }
        if (sections.Count == 0) throw new FormatException(L.ErrInterfaceOnce);

        var face = sections[0].Values;
        var peers = sections.Skip(1).Select(s => s.Values).ToList();
        if (!face.ContainsKey("PrivateKey") || !face.ContainsKey("Address") || peers.Count == 0) throw new FormatException(L.ErrRequired);
        if (peers.Any(p => !p.ContainsKey("PublicKey") || !p.ContainsKey("Endpoint") || !p.ContainsKey("AllowedIPs"))) throw new FormatException(L.ErrPeerFieldsWin);
        foreach (var values in sections.Select(s => s.Values))
            foreach (var (key, value) in values)
            {
                var valid = key.ToUpperInvariant() switch
                {
                    "PRIVATEKEY" or "PUBLICKEY" or "PRESHAREDKEY" => IsKey(value) ? null : L.ErrKeyFormat,
                    "ADDRESS" or "ALLOWEDIPS" => List(value).All(IsCidr) ? null : L.ErrCidr,
                    "DNS" => List(value).All(item => IsAddress(item, out _)) ? null : L.ErrDns,
                    "ENDPOINT" => IsEndpoint(value) ? null : L.ErrEndpoint,
                    "MTU" => InRange(value, 576, 65535) ? null : L.ErrNumbers,
                    "LISTENPORT" => InRange(value, 1, 65535) ? null : L.ErrNumbers,
                    _ => InRange(value, 0, 65535) ? null : L.ErrNumbers, // PersistentKeepalive
                };
                if (valid is not null) throw new FormatException(valid);
            }

        var routes = peers.SelectMany(p => List(p["AllowedIPs"])).ToList();
        // A prefix of length 0 routes every address of its family, whatever address stands before it.
        bool All(AddressFamily family) => routes.Any(route => route.Split('/') is [var address, "0"] && IsAddress(address, out var ip) && ip.AddressFamily == family);
        var routing = All(AddressFamily.InterNetwork) ? All(AddressFamily.InterNetworkV6) ? L.RoutingAll : L.RoutingIpv4 : L.RoutingSome;
        return new Profile(id, Names.Safe(name), config, server, stealthId, peers[0]["Endpoint"], routing);
    }

    private static IEnumerable<string> List(string value) => value.Split(',').Select(item => item.Trim());

    private static bool IsKey(string value)
    {
        var bytes = new byte[33];
        return Convert.TryFromBase64String(value, bytes, out var length) && length == 32;
    }

    /// <summary>A bare address counts as a single host, as wg-quick reads it.</summary>
    private static bool IsCidr(string value) => value.Split('/') is var parts && parts.Length <= 2 && IsAddress(parts[0], out var ip)
        && (parts.Length == 1 || InRange(parts[1], 0, ip.AddressFamily == AddressFamily.InterNetworkV6 ? 128 : 32));

    /// <summary>
    /// IPAddress.TryParse also takes short forms such as "10.1" and scoped IPv6 addresses, which a
    /// config never means, so IPv4 needs four parts and IPv6 no scope.
    /// </summary>
    private static bool IsAddress(string value, out System.Net.IPAddress ip) =>
        System.Net.IPAddress.TryParse(value, out ip!) && (ip.AddressFamily == AddressFamily.InterNetworkV6 ? !value.Contains('%') : value.Split('.').Length == 4);

    private static bool IsEndpoint(string value)
    {
        var colon = value.LastIndexOf(':');
        if (colon <= 0 || !InRange(value[(colon + 1)..], 1, 65535)) return false;
        var host = value[..colon];
        // An IPv6 address must be bracketed, so its own colons cannot be taken for the port's.
        if (host.StartsWith('[') && host.EndsWith(']'))
            return IsAddress(host[1..^1], out var v6) && v6.AddressFamily == AddressFamily.InterNetworkV6;
        return System.Text.RegularExpressions.Regex.IsMatch(host, @"\A[A-Za-z0-9]([A-Za-z0-9-]*[A-Za-z0-9])?(\.[A-Za-z0-9]([A-Za-z0-9-]*[A-Za-z0-9])?)*\z") && host.Length <= 253;
    }

    private static bool InRange(string value, int low, int high) =>
        value.All(char.IsAsciiDigit) && int.TryParse(value, out var number) && number >= low && number <= high;
}

/// <summary>
/// Keeps each profile in its own file, encrypted for the current user with DPAPI, so the
/// private keys never lie on disk in plain text.
/// </summary>
public sealed class ProfileStore(string? folder)
{
    private readonly string folder = folder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValsaZo", "Profiles");

    public List<Profile> Load()
    {
        if (!Directory.Exists(folder)) return [];
        var result = new List<Profile>();
        foreach (var file in Directory.GetFiles(folder, "*.dpapi").Order(StringComparer.Ordinal))
        {
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser);
            try
            {
                var saved = JsonSerializer.Deserialize<Profile>(plain) ?? throw new FormatException(L.StoreReadFailed);
                // Each saved profile passes the same checks as a new import before it is used.
                result.Add(ConfigValidator.Parse(saved.Config, saved.Name, saved.Id, saved.Server, saved.StealthId));
            }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
        return result;
    }

    public void Save(Profile profile)
    {
        Directory.CreateDirectory(folder);
        var plain = JsonSerializer.SerializeToUtf8Bytes(profile);
        // The new file is written beside the old one and moved over it, so a failed write never
        // leaves a half-written profile behind.
        var temporary = PathOf(profile.Id) + ".new";
        try { File.WriteAllBytes(temporary, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser)); }
        finally { CryptographicOperations.ZeroMemory(plain); }
        File.Move(temporary, PathOf(profile.Id), overwrite: true);
    }

    public void Delete(Profile profile) => File.Delete(PathOf(profile.Id));

    private string PathOf(string id) => System.Text.RegularExpressions.Regex.IsMatch(id, @"\Apl[a-f0-9]{12}\z")
        ? Path.Combine(folder, id + ".dpapi") : throw new InvalidOperationException(L.ErrProfileInvalid);
}

/// <summary>
/// The sign-up code and what the operator's API last said of its plan. It is kept with the
/// settings in DPAPI storage (row 96), and read once, on first use.
/// </summary>
public static class Account
{
    internal static string AccountFile
    {
        get => file;
        // A new path is read afresh on the next use.
        set { file = value; state = null; }
    }
    private static string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValsaZo", "account.dpapi");
    private static State? state;
    private static State Current => state ??= Read();

    /// <summary>Answered is false until the API has described the plan once.</summary>
    private sealed record State(string Code = "", string Problem = "", bool Answered = false, long? Until = null, long? DataLeft = null, long? DataTotal = null, long? Renews = null);

    /// <summary>The plan as the API describes it; a null value means no limit of that kind.</summary>
    internal sealed record Plan(long? Until, long? DataLeft, long? DataTotal, long? Renews);

    public static string Code => Current.Code;
    public static bool NeedsCode => Current.Code.Length == 0;
    public static string Problem => Current.Problem;

    /// <summary>
    /// Codes start with PL- (row 70). Spaces and dashes inside are dropped and letters raised, and
    /// the full-width forms that a Chinese input method types are folded, so "pl-abcd efgh" and
    /// "ＰＬ－ＡＢＣＤ－ＥＦＧＨ" both give "PL-ABCDEFGH". Anything else gives "".
    /// </summary>
    public static string Normalize(string text)
    {
        var compact = new string(text.Normalize(NormalizationForm.FormKC).ToUpperInvariant().Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());
        return System.Text.RegularExpressions.Regex.IsMatch(compact, @"\APL[A-Z0-9]{4,32}\z") ? "PL-" + compact[2..] : "";
    }

    /// <summary>The code in groups of four, as it is printed for the user: PL-ABCD-EFGH.</summary>
    public static string Format(string code) =>
        code.StartsWith("PL-", StringComparison.Ordinal) ? "PL-" + string.Join("-", code[3..].Chunk(4).Select(group => new string(group))) : code;

    /// <summary>A new code starts with no known plan and no problem.</summary>
    public static void SetCode(string normalized) => Keep(new State(normalized));

    public static string Message(string problem) => problem switch
    {
        "code_required" => L.ErrCodeRequired,
        "bad_code" => L.ErrBadCode,
        "expired" => L.ErrExpired,
        "blocked" => L.ErrBlocked,
        "device_limit" => L.ErrDeviceLimit,
        "data_limit" => Current.Renews is { } renews ? L.ErrDataLimit(Day(renews)) : L.ErrDataLimitNodate,
        _ => L.ErrBadAnswer,
    };

    public static string Until => !Current.Answered ? "" : Current.Until is { } until ? L.AccountUntil(Day(until)) : L.AccountNoEnd;

    public static string DataLine => Current.DataTotal is not { } total ? ""
        : L.DataLeft(Size(Current.DataLeft ?? 0), Size(total), Current.Renews is { } renews ? Day(renews) : "—");

    /// <summary>Under a tenth of the plan's data is left.</summary>
    public static bool DataLow => Current.DataTotal is { } total && (Current.DataLeft ?? 0) * 10 < total;

    /// <summary>The plan from a registration's answer; a success clears the problem.</summary>
    internal static void Answered(string problem, Plan? plan) => Keep(plan is null ? Current with { Problem = problem }
        : Current with { Problem = problem, Answered = true, Until = plan.Until, DataLeft = plan.DataLeft, DataTotal = plan.DataTotal, Renews = plan.Renews });

    private static string Day(long unix) => DateTimeOffset.FromUnixTimeSeconds(unix).ToLocalTime().ToString("d", System.Globalization.CultureInfo.CurrentCulture);

    private static string Size(long bytes) => bytes >= 1073741824 ? $"{bytes / 1073741824.0:0.0} GB" : $"{bytes / 1048576.0:0.0} MB";

    private static State Read()
    {
        try
        {
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<State>(plain) ?? new State();
        }
        // A missing or unreadable file is the same as a first start: the code card asks again.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException or JsonException) { return new State(); }
    }

    private static void Keep(State next)
    {
        state = next;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(next), null, DataProtectionScope.CurrentUser));
    }
}

/// <summary>
/// The newest version the API reports and when the user was last offered it. Nothing secret is
/// kept here, so the file is plain JSON.
/// </summary>
public static class Updates
{
    internal static string UpdatesFile { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValsaZo", "updates.json");

    private sealed record State(string Latest = "", Dictionary<string, string>? Pages = null, string Asked = "", long AskedAt = 0);

    /// <summary>Only https pages are kept, so the offer never opens anything else.</summary>
    internal static void Known(string version, IReadOnlyDictionary<string, string> pages) => Keep(Read() with
    {
        Latest = version,
        Pages = pages.Where(page => Uri.TryCreate(page.Value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps).ToDictionary(),
    });

    /// <summary>
    /// A newer version than the running one is offered when it was never offered, when it is newer
    /// than the one offered last, or when the last offer is 7 days old.
    /// </summary>
    public static string Due(string currentVersion, long now)
    {
        var state = Read();
        if (!Version.TryParse(state.Latest, out var latest) || latest <= Version.Parse(currentVersion)) return "";
        var newer = !Version.TryParse(state.Asked, out var asked) || latest > asked;
        return newer || now - state.AskedAt >= 7 * 86400 ? state.Latest : "";
    }

    public static void Asked(string version, long now) => Keep(Read() with { Asked = version, AskedAt = now });

    public static string Page(string languageCode)
    {
        var pages = Read().Pages ?? [];
        return pages.GetValueOrDefault(languageCode) ?? pages.GetValueOrDefault("en") ?? "";
    }

    private static State Read()
    {
        try { return JsonSerializer.Deserialize<State>(File.ReadAllText(UpdatesFile)) ?? new State(); }
        // With no readable record, nothing is known and nothing was asked.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return new State(); }
    }

    private static void Keep(State next)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(UpdatesFile)!);
        File.WriteAllText(UpdatesFile, JsonSerializer.Serialize(next));
    }
}

/// <summary>
/// Registers this device's WireGuard key with a catalog server's API (shared/api.md) and turns
/// the answer into a saved profile; also asks the API for the latest version.
/// </summary>
public static class Provisioner
{
    /// <summary>Its message is shown to the user as it is.</summary>
    public class Failure(string message) : Exception(message);

    /// <summary>The plan refuses; Account.Problem holds the API's word for why.</summary>
    public sealed class Refused(string problem) : Failure(Account.Message(problem));

    private static readonly string[] Problems = ["bad_code", "expired", "blocked", "device_limit", "data_limit"];
    /// <summary>A missing or null value that the answer must carry fails as a bad answer.</summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { RespectNullableAnnotations = true, RespectRequiredConstructorParameters = true };

    private sealed record Answer(string Address, string ServerPublicKey, Account.Plan Account, string? Dns = null, string? StealthId = null);
    private sealed record Refusal(string Problem, Account.Plan? Account = null);
    private sealed record Release(string Version, Dictionary<string, string> Pages);
    private sealed record Registration(string Code, string PublicKey);

    public static async Task<Profile> Prepare(CatalogServer server, ProfileStore store)
    {
        // Without a code there is nothing to register, so no request is made.
        if (Account.NeedsCode) { Account.Answered("code_required", null); throw new Refused("code_required"); }
        var existing = store.Load().FirstOrDefault(profile => profile.Server == server.Id);
        // The saved key is reused, so the server sees the same device again and keeps its address.
        var saved = existing is null ? null : System.Text.RegularExpressions.Regex.Match(existing.Config, @"^\s*PrivateKey\s*=\s*(\S+)", System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.IgnoreCase).Groups[1].Value;
        var key = saved is { Length: > 0 }
            ? new Org.BouncyCastle.Crypto.Parameters.X25519PrivateKeyParameters(Convert.FromBase64String(saved))
            : new Org.BouncyCastle.Crypto.Parameters.X25519PrivateKeyParameters(new Org.BouncyCastle.Security.SecureRandom());
        var publicKey = Convert.ToBase64String(key.GeneratePublicKey().GetEncoded());

        var (status, body) = await Send(server, HttpMethod.Post, "/v1/register", new Registration(Account.Code, publicKey));
        if (status == 403)
        {
            var refusal = Read<Refusal>(body);
            if (!Problems.Contains(refusal.Problem)) throw new Failure(L.ErrBadAnswer);
            Account.Answered(refusal.Problem, refusal.Account);
            throw new Refused(refusal.Problem);
        }
        if (status != 200) throw new Failure(status switch { 429 => L.ErrTooMany, 503 => L.ErrFull, _ => L.ErrRejected(status) });
        var answer = Read<Answer>(body);
        if (answer.ServerPublicKey != server.ServerPublicKey) throw new Failure(L.ErrMismatch);

        var config = new StringBuilder()
            .Append("[Interface]\nPrivateKey = ").Append(Convert.ToBase64String(key.GetEncoded()))
            .Append("\nAddress = ").Append(answer.Address)
            .Append(answer.Dns is null ? "" : "\nDNS = " + answer.Dns)
            // Every route goes through the tunnel (row 98); the server forwards IPv4 only, so IPv6
            // is blocked there instead of leaking past the tunnel.
            .Append("\n\n[Peer]\nPublicKey = ").Append(server.ServerPublicKey)
            .Append("\nEndpoint = ").Append(server.Endpoint)
            .Append("\nAllowedIPs = 0.0.0.0/0, ::/0\nPersistentKeepalive = 25\n").ToString();
        Profile profile;
        // The answer's values go into a config that a SYSTEM service reads, so they pass the
        // import checks; anything they refuse is a bad answer.
        try { profile = ConfigValidator.Parse(config, server.Name, existing?.Id, server.Id, answer.StealthId ?? ""); }
        catch (FormatException) { throw new Failure(L.ErrBadAnswer); }
        Account.Answered("", answer.Account);
        store.Save(profile);
        return profile;
    }

    public static async Task Latest(CatalogServer server)
    {
        var (status, body) = await Send(server, HttpMethod.Get, "/v1/latest", null);
        if (status != 200) throw new Failure(L.ErrRejected(status));
        var latest = Read<Release>(body);
        if (!Version.TryParse(latest.Version, out _)) throw new Failure(L.ErrBadAnswer);
        Updates.Known(latest.Version, latest.Pages);
    }

    private static T Read<T>(string body)
    {
        try { return JsonSerializer.Deserialize<T>(body, Json) ?? throw new Failure(L.ErrBadAnswer); }
        catch (JsonException) { throw new Failure(L.ErrBadAnswer); }
    }

    /// <summary>
    /// The API's certificate must be exactly the catalog's apiCert; its name and chain are not
    /// checked, since the catalog itself is what vouches for the server.
    /// </summary>
    private static async Task<(int Status, string Body)> Send(CatalogServer server, HttpMethod method, string path, object? content)
    {
        var pinned = ServerCatalog.CertificateDer(server.ApiCert);
        var mismatch = false;
        using var handler = new SocketsHttpHandler();
        handler.SslOptions.RemoteCertificateValidationCallback = (_, certificate, _, _) =>
        {
            mismatch = certificate is null || !certificate.GetRawCertData().AsSpan().SequenceEqual(pinned);
            return !mismatch;
        };
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
        using var request = new HttpRequestMessage(method, $"https://{server.Host}:{server.ApiPort}{path}");
        request.Headers.Authorization = new("Bearer", server.ApiKey);
        if (content is not null) request.Content = new StringContent(JsonSerializer.Serialize(content, Json), Encoding.UTF8, "application/json");
        try
        {
            using var response = await client.SendAsync(request);
            return ((int)response.StatusCode, await response.Content.ReadAsStringAsync());
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
        { throw new Failure(mismatch ? L.ErrCert : L.ErrUnreachable); }
    }
}

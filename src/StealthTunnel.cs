using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ValsaZo;

/// <summary>
/// Runs the bundled Xray engine as a VLESS + REALITY client with a TUN adapter, so the system's
/// traffic goes through the stealth server. The engine also opens a SOCKS port on loopback that
/// only this class knows the password for; the probe uses it to prove the tunnel carries traffic.
/// </summary>
public sealed class StealthTunnel : IDisposable
{
    /// <summary>
    /// The TUN adapter's name. The engine gives the adapter this name and Status finds its
    /// counters by it.
    /// </summary>
    private const string AdapterName = "ValsaZo";
    private static readonly TimeSpan ListenTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan ExitTimeout = TimeSpan.FromSeconds(5);
    private const int ProbeInterval = 60;
    private const string CredentialCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

    private Process? engine;
    private int socksPort;
    private string user = "", password = "";
    /// <summary>
    /// Unix time of the last probe that passed, which Status reports as the handshake.
    /// </summary>
    private long passed;
    /// <summary>
    /// Unix time of the last probe tried from Status, passed or not, so a broken tunnel is probed
    /// once a minute instead of on every refresh of the window.
    /// </summary>
    private long tried;

    /// <summary>
    /// The engine ships in the engine folder beside the program, with wintun.dll, geoip.dat and
    /// geosite.dat. The value is null when xray.exe is not there.
    /// </summary>
    public static string? EnginePath
    {
        get
        {
            var path = Path.Combine(AppContext.BaseDirectory, "engine", "xray.exe");
            return File.Exists(path) ? path : null;
        }
    }

    public bool Running => engine is { HasExited: false };

    /// <summary>
    /// Starts the engine for this server and returns true only when a request through the tunnel
    /// succeeds. On false the engine has been stopped again, so the caller can fall back to
    /// WireGuard.
    /// </summary>
    public async Task<bool> Start(CatalogServer server, Profile profile)
    {
        // Two engines would fight over the same adapter and routes, so any earlier one ends first.
        Stop();
        var path = EnginePath ?? throw new InvalidOperationException(L.ErrEngineStart);
        var port = FreePort();
        // Fresh credentials for each start keep other local programs from using the SOCKS port,
        // which leads straight into the tunnel.
        var name = RandomNumberGenerator.GetString(CredentialCharacters, 24);
        var secret = RandomNumberGenerator.GetString(CredentialCharacters, 24);
        var config = Config(server, profile, port, name, secret);
        var info = new ProcessStartInfo(path)
        {
            // The engine looks for geoip.dat and geosite.dat in its working folder.
            WorkingDirectory = Path.GetDirectoryName(path)!,
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            // Otherwise the pipe would use the console's code page. The engine reads its JSON as
            // UTF-8, and a byte order mark in front would make it fail to parse.
            StandardInputEncoding = new UTF8Encoding(false),
        };
        // Without a file name to read the format from, the engine is told the config is JSON.
        foreach (var a in new[] { "run", "-config", "stdin:", "-format", "json" }) info.ArgumentList.Add(a);
        Process process;
        // A file that vanished or cannot run is reported the same way as TunnelManager reports it.
        try { process = Process.Start(info) ?? throw new InvalidOperationException(L.ErrEngineStart); }
        catch (Win32Exception error) { throw new InvalidOperationException(L.ErrEngineStart, error); }
        engine = process; socksPort = port; user = name; password = secret;
        try
        {
            // Both pipes are read and the lines dropped, so a full buffer can never block the
            // engine.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            try
            {
                // The config holds the stealth id, so it goes through the pipe and never to a
                // file that other users or programs could read.
                await process.StandardInput.WriteAsync(config);
                process.StandardInput.Close();
            }
            catch (IOException)
            {
                // The pipe broke because the engine exited before it read its config.
                Stop();
                return false;
            }
            if (!await Listening(process, port) || !await StealthProbe.Works(port, name, secret, ProbeTimeout))
            {
                // Stop may already have run while this waited; then there is nothing of ours left.
                if (engine == process) Stop();
                return false;
            }
            if (engine != process) return false;
            passed = tried = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return true;
        }
        catch
        {
            // Whatever went wrong, a half-started engine must not keep routing the system's
            // traffic.
            if (engine == process) Stop();
            throw;
        }
    }

    /// <summary>
    /// Traffic is read from the TUN adapter, because only the tunnel's own traffic passes it. The
    /// handshake is the last probe that passed; it is renewed once it is a minute old.
    /// </summary>
    public async Task<TunnelStatus> Status()
    {
        if (engine is not { HasExited: false } process) return new TunnelStatus(false);
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (now - passed >= ProbeInterval && now - tried >= ProbeInterval)
        {
            tried = now;
            var works = await StealthProbe.Works(socksPort, user, password, ProbeTimeout);
            // Stop or a new Start may have run during the probe, and its result then belongs to
            // an engine that is gone.
            if (engine != process) return new TunnelStatus(false);
            if (works) passed = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }
        var adapter = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name == AdapterName);
        var statistics = adapter?.GetIPStatistics();
        return new TunnelStatus(Running, statistics?.BytesReceived ?? 0, statistics?.BytesSent ?? 0, passed);
    }

    /// <summary>
    /// Ends the engine together with any process it started. The TUN adapter and its routes belong
    /// to the engine's process, so they go away with it. When the engine cannot be ended, the
    /// error is thrown and the process is kept, so calling Stop again tries again.
    /// </summary>
    public void Stop()
    {
        if (engine is { } process)
        {
            // This also runs when the engine already exited by itself, to end anything it left.
            process.Kill(entireProcessTree: true);
            if (!process.WaitForExit(ExitTimeout)) throw new InvalidOperationException(L.ErrServiceStop);
            engine = null;
            process.Dispose();
        }
        socksPort = 0; user = password = ""; passed = tried = 0;
    }

    public void Dispose() => Stop();

    /// <summary>
    /// The engine's JSON config. The SOCKS inbound carries only the probe and always goes through
    /// the server; the TUN inbound carries the system's traffic, split as row 98 of L's table
    /// (ScopeBodyWin) tells the user.
    /// </summary>
    internal static string Config(CatalogServer server, Profile profile, int socksPort, string user, string password)
    {
        var stealth = server.Stealth ?? throw new ArgumentException("The server has no stealth settings.", nameof(server));
        var socks = new JsonObject
        {
            ["tag"] = "socks-in", ["protocol"] = "socks", ["listen"] = "127.0.0.1", ["port"] = socksPort,
            ["settings"] = new JsonObject
            {
                ["auth"] = "password",
                ["accounts"] = new JsonArray(new JsonObject { ["user"] = user, ["pass"] = password }),
                // The probe only needs TCP, and a UDP relay would be one more open door.
                ["udp"] = false,
            },
        };
        var tun = new JsonObject
        {
            ["tag"] = "tun-in", ["protocol"] = "tun",
            ["settings"] = new JsonObject
            {
                ["name"] = AdapterName, ["mtu"] = 1500,
                ["gateway"] = new JsonArray("172.19.0.1/30", "fdfe:dcba:9876::1/126"),
                ["dns"] = new JsonArray("172.19.0.2"),
                // IPv6 is routed into the adapter as well, so it is blocked there instead of
                // leaving beside the tunnel.
                ["autoSystemRoutingTable"] = new JsonArray("0.0.0.0/0", "::/0"),
                // The engine's own connections leave by the physical interface, so they do not
                // loop back into the adapter.
                ["autoOutboundsInterface"] = "auto",
            },
            // Sniffed names are used only for routing, so Chinese sites can be matched by name
            // while the connection still goes to the address the system asked for.
            ["sniffing"] = new JsonObject
            {
                ["enabled"] = true, ["destOverride"] = new JsonArray("http", "tls", "quic"), ["routeOnly"] = true,
            },
        };
        var proxy = new JsonObject
        {
            ["tag"] = "proxy", ["protocol"] = "vless",
            ["settings"] = new JsonObject
            {
                ["vnext"] = new JsonArray(new JsonObject
                {
                    ["address"] = server.Host, ["port"] = stealth.Port,
                    ["users"] = new JsonArray(new JsonObject
                    {
                        ["id"] = profile.StealthId, ["encryption"] = "none", ["flow"] = stealth.Flow,
                    }),
                }),
            },
            ["streamSettings"] = new JsonObject
            {
                ["network"] = "tcp", ["security"] = "reality",
                ["realitySettings"] = new JsonObject
                {
                    ["serverName"] = stealth.ServerName, ["fingerprint"] = stealth.Fingerprint,
                    ["publicKey"] = stealth.PublicKey, ["shortId"] = stealth.ShortId,
                },
            },
        };
        var config = new JsonObject
        {
            ["log"] = new JsonObject { ["loglevel"] = "warning", ["access"] = "none" },
            ["inbounds"] = new JsonArray(socks, tun),
            // The first outbound is the default, so anything no rule names still goes through the
            // server.
            ["outbounds"] = new JsonArray(
                proxy,
                new JsonObject { ["tag"] = "direct", ["protocol"] = "freedom", ["settings"] = new JsonObject { ["domainStrategy"] = "UseIPv4" } },
                new JsonObject { ["tag"] = "block", ["protocol"] = "blackhole" },
                new JsonObject { ["tag"] = "dns-out", ["protocol"] = "dns" }),
            ["dns"] = new JsonObject
            {
                ["tag"] = "dns-internal",
                ["servers"] = new JsonArray(
                    // Chinese names get Chinese answers, which are kept only when they point into
                    // China, so these sites stay fast and direct.
                    new JsonObject { ["address"] = "223.5.5.5", ["domains"] = new JsonArray("geosite:cn"), ["expectIPs"] = new JsonArray("geoip:cn") },
                    // Every other name is looked up abroad through the server, where answers are
                    // not tampered with.
                    new JsonObject { ["address"] = "1.1.1.1" }),
                ["queryStrategy"] = "UseIPv4",
            },
            ["routing"] = new JsonObject
            {
                ["domainStrategy"] = "IPIfNonMatch",
                ["rules"] = new JsonArray(
                    // The probe must test the tunnel itself, never a direct path, or a blocked
                    // server would look healthy.
                    Rule("proxy", ("inboundTag", new JsonArray("socks-in"))),
                    // Row 98 says other DNS lookups can't leave the tunnel, so every lookup the
                    // system makes is answered by the engine's own DNS.
                    Rule("dns-out", ("inboundTag", new JsonArray("tun-in")), ("port", "53")),
                    // Row 98 says IPv6 connections are blocked rather than leaked.
                    Rule("block", ("ip", new JsonArray("::/0"))),
                    // Row 98 says Chinese sites are looked up with Chinese DNS, which is reached
                    // directly.
                    Rule("direct", ("inboundTag", new JsonArray("dns-internal")), ("ip", new JsonArray("223.5.5.5"))),
                    // Row 98 says everything else is looked up through the server.
                    Rule("proxy", ("inboundTag", new JsonArray("dns-internal"))),
                    // Row 98 says sites in mainland China, by Chinese address and by the list of
                    // Chinese sites, open directly. Local network addresses stay local as well.
                    Rule("direct", ("domain", new JsonArray("geosite:cn"))),
                    Rule("direct", ("ip", new JsonArray("geoip:cn", "geoip:private"))),
                    // Row 98 says all other IPv4 traffic goes through the tunnel.
                    Rule("proxy", ("network", "tcp,udp"))),
            },
        };
        return config.ToJsonString();
    }

    private static JsonObject Rule(string outbound, params (string Name, JsonNode Value)[] conditions)
    {
        var rule = new JsonObject();
        foreach (var (name, value) in conditions) rule[name] = value;
        rule["outboundTag"] = outbound;
        return rule;
    }

    /// <summary>
    /// The system picks a free port for a moment; another program could take it before the
    /// engine does, in which case the engine fails and Start reports false.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }

    /// <summary>
    /// Waits until the engine accepts connections on its SOCKS port, which means it has read its
    /// config and set up the tunnel. It gives up when the engine exits, is stopped, or takes
    /// longer than ListenTimeout.
    /// </summary>
    private async Task<bool> Listening(Process process, int port)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed < ListenTimeout && engine == process && !process.HasExited)
        {
            using var client = new TcpClient();
            using var attempt = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
            try
            {
                await client.ConnectAsync(IPAddress.Loopback, port, attempt.Token);
                return true;
            }
            // Refused means the engine is not listening yet, so it is asked again shortly.
            catch (SocketException) { await Task.Delay(200); }
            catch (OperationCanceledException) when (attempt.IsCancellationRequested) { }
        }
        return false;
    }
}

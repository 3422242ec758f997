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

/*
 * Checks whether a SOCKS5 proxy on a loopback port can reach a host over TLS. Check connects, runs
 * Socks5Connect to port 443 with username/password login, wraps the stream in TLS, sends one GET
 * for /generate_204 and succeeds only if the reply starts with "HTTP/1.1 204". Works keeps only
 * that flag. One token, cancelled after the timeout, covers every step.
 */
namespace ValsaZo;

using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;

public static class StealthProbe
{
    public static async Task<bool> Works(int socksPort, string user, string password, TimeSpan timeout, string host = "www.gstatic.com")
        => (await Check(socksPort, user, password, timeout, host)).Success;

    internal static async Task<Result> Check(int socksPort, string user, string password, TimeSpan timeout, string host = "www.gstatic.com")
    {
        using CancellationTokenSource cancel = new(timeout);
        // The stage is set before each step, so a caught exception reports which step was running
        // when it failed.
        string stage;
        stage = "socket";
        try
        {
            using TcpClient client = new();
            await client.ConnectAsync("127.0.0.1", socksPort, cancel.Token);
            NetworkStream stream = client.GetStream();
            stage = "socks";
            await Socks5Connect(stream, host, 443, user, password, cancel.Token);
            stage = "tls";
            using SslStream tls = new(stream);
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, cancel.Token);
            stage = "http-write";
            await tls.WriteAsync(Encoding.ASCII.GetBytes($"GET /generate_204 HTTP/1.1\r\nHost: {host}\r\nConnection: close\r\n\r\n"), cancel.Token);
            stage = "http-read";
            byte[] data = new byte[64];
            int read = await tls.ReadAsync(data, cancel.Token);
            // Only the first read of at most 64 bytes is examined, so a status line arriving split
            // across reads counts as failure.
            return new(Encoding.ASCII.GetString(data, 0, read).StartsWith("HTTP/1.1 204"), stage);
        }
        catch (Exception error) when (error is IOException or SocketException or OperationCanceledException or AuthenticationException)
        { return new(false, stage, error.GetType().Name, error.HResult); }
    }

    public static async Task Socks5Connect(Stream stream, string host, int port, string user, string password, CancellationToken token)
    {
        async Task<byte[]> Read(int count)
        {
            byte[] data = new byte[count];
            await stream.ReadExactlyAsync(data, token);
            return data;
        }
        // The greeting offers only method 2 (username/password), and the proxy must select it.
        await stream.WriteAsync(new byte[] { 5, 1, 2 }, token);
        byte[] answer = await Read(2);
        if (answer.Length != 2 || answer[0] != 5 || answer[1] != 2) throw new IOException("socks method");
        byte[] username = Encoding.ASCII.GetBytes(user), secret = Encoding.ASCII.GetBytes(password);
        // Subnegotiation version 1, then the user and password, each prefixed by a one-byte
        // length.
        List<byte> login = [1, (byte)username.Length]; login.AddRange(username); login.Add((byte)secret.Length); login.AddRange(secret);
        await stream.WriteAsync(login.ToArray(), token);
        if ((await Read(2))[1] != 0) throw new IOException("socks auth");

        byte[] target = Encoding.ASCII.GetBytes(host);
        // Address type 3 sends a length-prefixed domain name, then the port big-endian: 443
        // becomes bytes 1, 187.
        List<byte> connect = [5, 1, 0, 3, (byte)target.Length]; connect.AddRange(target); connect.Add((byte)(port >> 8)); connect.Add((byte)port);
        await stream.WriteAsync(connect.ToArray(), token);
        byte[] head = await Read(4);
        if (head[1] != 0) throw new IOException($"socks connect {head[1]}");
        // The bound address is 4 bytes for IPv4, 16 for IPv6 or length-prefixed for a domain.
        // Reading and discarding it and the two port bytes leaves the stream at the tunnel's
        // start.
        int tail = head[3] switch { 1 => 4, 4 => 16, 3 => (await Read(1))[0], _ => throw new IOException("socks address") };
        await Read(tail + 2);
    }

    internal sealed record Result(bool Success, string Stage, string? Error = null, int? ErrorCode = null);
}

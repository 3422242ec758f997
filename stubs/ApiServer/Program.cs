// The command-line front of the operator's API stand-in (see ApiServer.cs): it reads the options, starts the
// server on 127.0.0.1, prints its certificate for a catalog's apiCert, and runs until Ctrl+C.

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace ValsaZo.Stubs;

internal static class Program
{
    private const string Usage =
        "usage: ApiServer --key K --server-key B64 [--port N] [--version V] [--cert FILE.pem --cert-key FILE.pem]";

    private static async Task<int> Main(string[] args)
    {
        var options = new Dictionary<string, string>();
        for (var i = 0; i < args.Length; i += 2)
        {
            if (i + 1 >= args.Length || args[i] is not ("--port" or "--key" or "--server-key" or "--version" or "--cert" or "--cert-key"))
                return Fail();
            options[args[i]] = args[i + 1];
        }

        var port = 8443;
        if (options.TryGetValue("--port", out var portText) && !(int.TryParse(portText, out port) && port is >= 0 and <= 65535))
            return Fail();
        // The key is the catalog's apiKey, which has this form.
        if (!options.TryGetValue("--key", out var key) || !Regex.IsMatch(key, "^[A-Za-z0-9_-]{16,128}$"))
            return Fail();
        if (!options.TryGetValue("--server-key", out var serverKey) || !IsKey(serverKey))
            return Fail();
        var version = options.GetValueOrDefault("--version", "1.0.0");
        if (options.ContainsKey("--cert") != options.ContainsKey("--cert-key"))
            return Fail();

        X509Certificate2? certificate = null;
        if (options.TryGetValue("--cert", out var certFile))
        {
            try
            {
                certificate = ApiServer.WithStoredKey(X509Certificate2.CreateFromPemFile(certFile, options["--cert-key"]));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException or ArgumentException)
            {
                Console.Error.WriteLine($"Cannot read the certificate: {e.Message}");
                return 2;
            }
        }

        // Nothing here grants a plan: every code is refused as bad_code, as ApiServer.Grant explains.
        ApiServer server;
        try
        {
            server = await ApiServer.Start(port, key, serverKey, version, certificate);
        }
        catch (IOException e)
        {
            Console.Error.WriteLine($"Cannot start: {e.Message}");
            return 1;
        }

        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // The process stays up until the server has stopped cleanly.
            e.Cancel = true;
            stop.TrySetResult();
        };

        Console.WriteLine(server.CertificatePem);
        Console.WriteLine($"Listening on https://127.0.0.1:{server.Port} (Ctrl+C to stop)");
        await stop.Task;
        await server.DisposeAsync();
        certificate?.Dispose();
        return 0;
    }

    private static bool IsKey(string text)
    {
        var bytes = new byte[32];
        return Convert.TryFromBase64String(text, bytes, out var written) && written == 32;
    }

    private static int Fail()
    {
        Console.Error.WriteLine(Usage);
        return 2;
    }
}

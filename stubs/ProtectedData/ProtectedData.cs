// A stand-in for Windows' DPAPI (System.Security.Cryptography.ProtectedData), used by the test project on Linux,
// which has no DPAPI. It does real authenticated encryption: AES-GCM under a random 256-bit key per scope, kept
// in a file that only the current user can read. It is not Windows' format: data protected here can only be
// unprotected here.

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

public static class ProtectedData
{
    private const int KeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    // The folder is named for this stand-in so that its keys are never mistaken for anything else's.
    private const string FolderName = "ValsaZo.ProtectedDataStub";

    private static readonly object Gate = new();
    private static readonly Dictionary<DataProtectionScope, byte[]> Keys = new();

    /// <summary>Encrypts userData; the result is nonce | tag | ciphertext.</summary>
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var key = KeyFor(scope);

        var result = new byte[NonceSize + TagSize + userData.Length];
        var nonce = result.AsSpan(0, NonceSize);
        var tag = result.AsSpan(NonceSize, TagSize);
        var ciphertext = result.AsSpan(NonceSize + TagSize);
        RandomNumberGenerator.Fill(nonce);

        // The entropy is bound as associated data, so that Unprotect with other entropy fails as it does on Windows.
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, userData, ciphertext, tag, optionalEntropy);
        return result;
    }

    /// <summary>Decrypts what Protect made; tampered data or other entropy throws CryptographicException.</summary>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The data is too short to be protected data.");
        var key = KeyFor(scope);

        var nonce = encryptedData.AsSpan(0, NonceSize);
        var tag = encryptedData.AsSpan(NonceSize, TagSize);
        var ciphertext = encryptedData.AsSpan(NonceSize + TagSize);
        var plaintext = new byte[ciphertext.Length];

        // A failed tag check throws AuthenticationTagMismatchException, which is a CryptographicException.
        using var aes = new AesGcm(key, TagSize);
        aes.Decrypt(nonce, ciphertext, tag, plaintext, optionalEntropy);
        return plaintext;
    }

    private static byte[] KeyFor(DataProtectionScope scope)
    {
        if (scope is not (DataProtectionScope.CurrentUser or DataProtectionScope.LocalMachine))
            throw new ArgumentOutOfRangeException(nameof(scope));

        // The lock keeps threads of one process on one key; the file handling below does the same across processes.
        lock (Gate)
        {
            if (!Keys.TryGetValue(scope, out var key))
            {
                key = LoadOrCreateKey(scope);
                Keys[scope] = key;
            }
            return key;
        }
    }

    private static byte[] LoadOrCreateKey(DataProtectionScope scope)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Without a folder of the user's the key would land in the working directory, where others may read it.
        if (string.IsNullOrEmpty(home))
            throw new CryptographicException("The current user has no local application data folder for the key.");

        var folder = Path.Combine(home, FolderName);
        if (OperatingSystem.IsWindows())
            Directory.CreateDirectory(folder);
        else
            Directory.CreateDirectory(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var path = Path.Combine(folder, scope + ".key");
        if (!File.Exists(path))
            CreateKeyFile(path);
        return ReadKey(path);
    }

    private static void CreateKeyFile(string path)
    {
        // The key is written whole to a file of its own and then moved into place without overwriting, so a
        // process racing to do the same either wins or finds the winner's complete key and uses that one.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
            {
                // The permissions are narrowed before the key is written, so the key is never readable by others.
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                stream.Write(RandomNumberGenerator.GetBytes(KeySize));
            }
            File.Move(temp, path, overwrite: false);
        }
        catch (IOException) when (File.Exists(path))
        {
            // Another process moved its key into place first; its key is the one to use.
        }
        finally
        {
            File.Delete(temp);
        }
    }

    private static byte[] ReadKey(string path)
    {
        var key = File.ReadAllBytes(path);
        if (key.Length != KeySize)
            throw new CryptographicException($"The key file {path} does not hold a {KeySize}-byte key.");
        return key;
    }
}

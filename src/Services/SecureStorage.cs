/*
 * Stores a string value for each key in its own file under a base folder, encrypted with Windows
 * DPAPI for the current user. Set creates the folder if needed, Get decrypts the file and returns
 * null when none exists, and Delete removes the file.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Tordedex.Services;

public class SecureStorage
{
    private readonly string _baseDir;

    public SecureStorage(string baseDir)
    {
        _baseDir = baseDir;
    }

    public SecureStorage() : this(Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".tordedex"))
    {
    }

    public string? Get(string key)
    {
        var path = GetPath(key);
        if (!File.Exists(path)) return null;
        var bytes = File.ReadAllBytes(path);
        // Unprotect throws a CryptographicException when the data was written under another user
        // account or has been damaged.
        var decrypted = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(decrypted);
    }

    public void Set(string key, string value)
    {
        if (!Directory.Exists(_baseDir))
            Directory.CreateDirectory(_baseDir);
        var bytes = Encoding.UTF8.GetBytes(value);
        var encrypted = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(GetPath(key), encrypted);
    }

    public void Delete(string key)
    {
        var path = GetPath(key);
        if (File.Exists(path))
            File.Delete(path);
    }

    /// <summary>
    /// The key becomes part of the file name unchanged; for example "token" maps to
    /// baseDir/token.dat.
    /// </summary>
    private string GetPath(string key) => Path.Combine(_baseDir, key + ".dat");
}

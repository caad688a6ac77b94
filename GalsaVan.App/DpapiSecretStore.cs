/*
 * Keeps a single secret string in a file, encrypted with Windows DPAPI for the current user plus
 * fixed extra entropy. Load returns null when there is no file or it cannot be decrypted.
 */
using System.Security.Cryptography;
using System.Text;
using GalsaVan.Core.Phpvms;

namespace GalsaVan.App;

/// Protects the API key with Windows DPAPI, tied to the current user account.
public sealed class DpapiSecretStore : ISecretStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GALSAVAN-v1");
    private string _path;

    public DpapiSecretStore(string path) => _path = path;

    public string? Load()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            // Decrypting needs the same entropy and user scope used by Save. A file written by
            // another user, or a damaged file, throws CryptographicException, which is reported as
            // no stored secret; other I/O errors propagate.
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch (CryptographicException) { return null; }
    }

    public void Save(string secret)
    {
        // Creates the parent folder before writing. The ! assumes _path includes a directory.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllBytes(_path, ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), Entropy, DataProtectionScope.CurrentUser));
    }

    public void Clear()
    {
        if (File.Exists(_path)) File.Delete(_path);
    }
}

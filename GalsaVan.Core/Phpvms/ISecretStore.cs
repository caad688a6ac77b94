namespace GalsaVan.Core.Phpvms;

/// <summary>Storage for the API key.</summary>
public interface ISecretStore
{
    /// <summary>
    /// Null when no key is stored.
    /// </summary>
    string? Load();
    /// <summary>
    /// Replaces any stored key.
    /// </summary>
    void Save(string secret);
    void Clear();
}

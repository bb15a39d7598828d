/*
 * Declares an async string store keyed by name; GetAsync can return null, which LicenseClient
 * treats as "nothing stored".
 */
namespace TorveLia.Licensing.Core;

public interface ISecureStorage
{
    Task<string?> GetAsync(string key, CancellationToken cancellationToken = default);
    Task SetAsync(string key, string value, CancellationToken cancellationToken = default);
    Task RemoveAsync(string key, CancellationToken cancellationToken = default);
}

using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Google.Apis.Json;
using Google.Apis.Util.Store;

namespace RalmeDor.App.Publishing.Auth;

/// <summary>
/// Google data store for OAuth tokens: one file per key under
/// %LOCALAPPDATA%/RalmeDor/publish/{storeName}, encrypted for the current Windows user (DPAPI), so
/// a copied file is useless on another account or machine.
/// </summary>
public sealed class EncryptedGoogleDataStore : IDataStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RalmeDor.Publish.GoogleDataStore.v1");

    private readonly string _folder;

    public EncryptedGoogleDataStore(string storeName)
    {
        if (string.IsNullOrWhiteSpace(storeName))
            throw new ArgumentException("Store name is empty.", nameof(storeName));
        _folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RalmeDor",
            "publish",
            storeName);
    }

    public string FolderPath => _folder;

    public async Task StoreAsync<T>(string key, T value)
    {
        var path = BuildPath<T>(key);
        Directory.CreateDirectory(_folder);
        var json = NewtonsoftJsonSerializer.Instance.Serialize(value);
        var encrypted = Protect(Encoding.UTF8.GetBytes(json));
        await File.WriteAllBytesAsync(path, encrypted).ConfigureAwait(false);
    }

    public Task DeleteAsync<T>(string key)
    {
        var path = BuildPath<T>(key);
        if (File.Exists(path))
            File.Delete(path);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns default(T) when no file exists for the key.
    /// </summary>
    public async Task<T> GetAsync<T>(string key)
    {
        var path = BuildPath<T>(key);
        if (!File.Exists(path))
            return default!;
        var encrypted = await File.ReadAllBytesAsync(path).ConfigureAwait(false);
        var json = Encoding.UTF8.GetString(Unprotect(encrypted));
        return NewtonsoftJsonSerializer.Instance.Deserialize<T>(json);
    }

    public Task ClearAsync()
    {
        if (Directory.Exists(_folder))
        {
            Directory.Delete(_folder, recursive: true);
            Directory.CreateDirectory(_folder);
        }
        return Task.CompletedTask;
    }

    // The DPAPI calls sit in their own methods, so the data protection assembly is loaded only when
    // a token is actually written or read.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static byte[] Protect(byte[] plain)
        => ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static byte[] Unprotect(byte[] encrypted)
        => ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);

    /// <summary>
    /// Same naming as Google's file store ("{type}-{key}"), with the key hashed so any user key
    /// gives a valid file name.
    /// </summary>
    private string BuildPath<T>(string key)
    {
        if (string.IsNullOrEmpty(key))
            throw new ArgumentException("Key MUST have a value.", nameof(key));
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..32].ToLowerInvariant();
        return Path.Combine(_folder, $"{typeof(T).FullName}-{hash}.bin");
    }
}

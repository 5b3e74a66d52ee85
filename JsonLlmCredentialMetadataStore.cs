using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PririDex.ClientMaui;

/// <summary>
/// Keeps the credential metadata as one JSON file per server and user in a folder (the file name is
/// a hash of server URL and user id, so neither shows in the folder listing). Files are written
/// beside their target and then moved over it, so a reader never sees half a file.
/// </summary>
public sealed class JsonLlmCredentialMetadataStore : ILlmCredentialMetadataStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _directory;

    public JsonLlmCredentialMetadataStore(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        _directory = Path.GetFullPath(directory);
    }

    public async Task<LlmCredentialMetadata?> ReadAsync(Uri serverUrl, int userId, CancellationToken cancellationToken = default)
    {
        string path = GetPath(serverUrl, userId);
        if (!File.Exists(path))
        {
            return null;
        }

        LlmCredentialMetadata? metadata;
        try
        {
            await using FileStream stream = File.OpenRead(path);
            metadata = await JsonSerializer.DeserializeAsync<LlmCredentialMetadata>(stream, JsonOptions, cancellationToken);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The stored LLM credential metadata cannot be read.", exception);
        }

        // An entry that names another server or user than its file stands for was not written by
        // this store for this pair.
        if (metadata is null || metadata.ServerUrl != serverUrl || metadata.UserId != userId
            || string.IsNullOrWhiteSpace(metadata.CredentialTarget))
        {
            throw new InvalidDataException("The stored LLM credential metadata does not belong to this server and user.");
        }

        return metadata;
    }

    public async Task WriteAsync(LlmCredentialMetadata metadata, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        Directory.CreateDirectory(_directory);
        string path = GetPath(metadata.ServerUrl, metadata.UserId);
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(metadata, JsonOptions), cancellationToken);
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            File.Delete(temporary);
        }
    }

    public Task<bool> DeleteAsync(Uri serverUrl, int userId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        string path = GetPath(serverUrl, userId);
        if (!File.Exists(path))
        {
            return Task.FromResult(false);
        }

        File.Delete(path);
        return Task.FromResult(true);
    }

    private string GetPath(Uri serverUrl, int userId)
    {
        ArgumentNullException.ThrowIfNull(serverUrl);
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(serverUrl.AbsoluteUri + "|" + userId));
        return Path.Combine(_directory, Convert.ToHexString(hash, 0, 16).ToLowerInvariant() + ".json");
    }
}

/*
 * A stored entry: key name, text payload and optional numeric Id.
 */
using System.Text.Json;

namespace PririDex.Infrastructure.LocalStorage;

public sealed class KeyStoreItem
{
    public long? Id { get; set; }
    public string KeyName { get; set; } = string.Empty;
    public string Data { get; set; } = string.Empty;
}

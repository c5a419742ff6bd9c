using System.Text.Json;

namespace DraneDor.Core;

public static class ConfigLoader
{
    /// <summary>
    /// The options for server files, manifests and the receipt: camelCase names, read case-insensitively.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web);
}

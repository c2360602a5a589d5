using System.Text.Json;

namespace DateRail.Core.Model;

/// <summary>Serializer options shared by the API client, the server side and the local store.</summary>
public static class Json
{
    /// <summary>The server's JSON: snake_case names.</summary>
    public static readonly JsonSerializerOptions Api = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    /// <summary>The local kalender.json.</summary>
    public static readonly JsonSerializerOptions File = new() { WriteIndented = false };
}

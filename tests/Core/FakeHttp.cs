/*
 * In-memory HttpMessageHandler behind ApiClient in the tests. It records each request's key, body
 * and bearer token parameter, and lets a callback pick the status and body.
 */
using System.Net;
using System.Text.Json;
using DateRail.Core.Model;
using DateRail.Core.Sync;

namespace DateRail.Tests.Core;

/// <summary>Answers per "METHOD /path?query" (without /api/v1) and records each request.</summary>
sealed class FakeHttp(Func<string, string, (int Status, object? Body)> answer) : HttpMessageHandler
{
    /// <summary>
    /// Log, Bodies and Tokens each get one entry per request, at the same index.
    /// </summary>
    public List<string> Log { get; } = new();
    public List<string> Bodies { get; } = new();
    public List<string?> Tokens { get; } = new();

    public ApiClient Api(Func<bool, CancellationToken, Task<string>>? token = null)
        => new(new HttpClient(this), token ?? ((_, _) => Task.FromResult("t")), "http://127.0.0.1");

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        // [7..] drops the seven characters of "/api/v1", so "/api/v1/events/e1" becomes
        // "/events/e1".
        Log.Add($"{req.Method} {req.RequestUri!.PathAndQuery[7..]}");
        Bodies.Add(req.Content == null ? "" : await req.Content.ReadAsStringAsync(ct));
        Tokens.Add(req.Headers.Authorization?.Parameter);
        var (status, body) = answer(Log[^1], Bodies[^1]);
        // A string body is sent as it is. Any other object is serialized with Json.Api, and null
        // becomes "null".
        return new((HttpStatusCode)status) { Content = new StringContent(body as string ?? JsonSerializer.Serialize(body, Json.Api)) };
    }
}

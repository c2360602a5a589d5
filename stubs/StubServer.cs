// Stand-in: a local server that plays the DateRail calendar server and the GalvoVel sign-in
// (OpenID Connect) for running and testing the program here. Not the real services.
// Options: --urls http://127.0.0.1:PORT, --static DIR, --user NAME, --token-seconds N.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.FileProviders;

namespace DateRail.Stubs;

/// <summary>
/// Builds a local web app that answers an OpenID Connect sign-in flow and, through CalendarApi.Map,
/// the calendar routes, with one Store shared by all handlers. /authorize ties a new code to user,
/// PKCE challenge and redirect address, and /token exchanges that code or a refresh token for fresh
/// tokens. An ApiError thrown by any later handler becomes a JSON reply carrying its status, code
/// and message.
/// </summary>
public static class StubServer
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        var app = builder.Build();
        var cfg = app.Configuration;
        var defaultUser = cfg["user"] is { Length: > 0 } du ? du : "anna";
        var tokenSeconds = int.TryParse(cfg["token-seconds"], out var ts) ? ts : 3600;
        var store = new Store();

        app.Use(async (ctx, next) =>
        {
            try { await next(); }
            catch (ApiError e)
            {
                ctx.Response.StatusCode = e.Status;
                await ctx.Response.WriteAsJsonAsync(new { error = e.Code, message = e.Message });
            }
        });
        if (cfg["static"] is { Length: > 0 } dir && Directory.Exists(dir))
            app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Path.GetFullPath(dir)), ServeUnknownFileTypes = true });

        // ---------- sign-in stand-in ----------

        app.MapGet("/.well-known/openid-configuration", (HttpRequest r) =>
        {
            var origin = $"{r.Scheme}://{r.Host}";
            return Results.Json(new { issuer = origin, authorization_endpoint = origin + "/authorize", token_endpoint = origin + "/token" });
        });

        // Approves at once: no login page.
        app.MapGet("/authorize", (string redirect_uri, string? state, string code_challenge, string? login_hint) =>
        {
            var user = store.EnsureUser(login_hint is { Length: > 0 } ? login_hint : defaultUser);
            var code = Store.Token();
            store.Locked(() => store.Codes[code] = (user, code_challenge, redirect_uri));
            return Results.Redirect(redirect_uri + (redirect_uri.Contains('?') ? "&" : "?") +
                "code=" + code + "&state=" + Uri.EscapeDataString(state ?? ""));
        });

        app.MapPost("/token", (HttpRequest r) =>
        {
            var f = r.Form;
            var user = store.Locked<User?>(() =>
            {
                switch ((string?)f["grant_type"])
                {
                    case "authorization_code":
                        if (!store.Codes.Remove((string?)f["code"] ?? "", out var c) || c.Redirect != f["redirect_uri"]) return null;
                        var hash = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes((string?)f["code_verifier"] ?? "")))
                            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
                        return hash == c.Challenge ? c.User : null;
                    case "refresh_token":
                        // Single use: the token is gone once presented.
                        return store.RefreshTokens.Remove((string?)f["refresh_token"] ?? "", out var u) ? u : null;
                    default:
                        return null;
                }
            });
            if (user == null) return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
            var access = Store.Token();
            var refresh = Store.Token();
            store.Locked(() =>
            {
                store.AccessTokens[access] = (user, DateTimeOffset.UtcNow.AddSeconds(tokenSeconds));
                return store.RefreshTokens[refresh] = user;
            });
            var origin = $"{r.Scheme}://{r.Host}";
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Unsigned ID token ("alg": "none"): the client only reads its claims.
            string Part(object o) => Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(o)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            var idToken = Part(new { alg = "none", typ = "JWT" }) + "." + Part(new
            {
                iss = origin, aud = "daterail", sub = user.Id, preferred_username = user.Username, name = user.Name,
                email = user.Email, iat = now, exp = now + tokenSeconds,
            }) + ".";
            return Results.Json(new { access_token = access, token_type = "Bearer", expires_in = tokenSeconds, refresh_token = refresh, id_token = idToken });
        });

        CalendarApi.Map(app, store);
        return app;
    }
}

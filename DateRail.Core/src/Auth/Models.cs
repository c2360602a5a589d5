/*
 * Carries the tokens, expiry and user names from a sign-in or refresh, plus an exception whose
 * NeedsLogin flag, false by default, tells callers a fresh sign-in is required.
 */
namespace DateRail.Core.Auth;

/// <summary>Access- und Refresh-Token samt Ablaufzeit.</summary>
public sealed class TokenSet
{
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public DateTimeOffset ExpiresAt { get; set; }
    public string Username { get; set; } = "";
    public string Name { get; set; } = "";
}

/// <summary>Anmelde-/Refresh-Fehler; <see cref="NeedsLogin"/> verlangt neue Anmeldung.</summary>
public sealed class AuthException(string message, bool needsLogin = false) : Exception(message)
{
    public bool NeedsLogin { get; } = needsLogin;
}

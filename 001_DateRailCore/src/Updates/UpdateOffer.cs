namespace DateRail.Core.Updates;

// SKELETON: signatures only, filled in by issue 3.
public sealed record UpdateOffer(string Version, string Url, string Sha256, long Size);

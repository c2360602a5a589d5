/*
 * Checks CompanyTheme's parsing of theme packs and pack feeds, and its color remapping. Malformed
 * input, wrong types and values out of bounds are expected to give null rather than throw.
 */
using DateRail.Core.Branding;

namespace DateRail.Tests.Core;

public class CompanyThemeTests
{
    [Fact]
    public void ParseReadsSchemaOneAndItsValidColors()
    {
        // A schema other than 1 is rejected.
        Assert.Null(CompanyTheme.Parse("""{"schema":2,"colors":{"primary":"#112233"}}"""));
        // A cut-off pack and a schema given as text are junk: null, not an exception.
        Assert.Null(CompanyTheme.Parse("""{"schema":1,"colors":{"prim"""));
        Assert.Null(CompanyTheme.Parse("""{"schema":"1"}"""));
        var t = CompanyTheme.Parse("""
            {"schema":1,"version":3,"company":{"id":"acme","name":"ACME"},
             "colors":{"primary":"#112233","accent":"80AABBCC","bad":"xyz","num":5}}
            """)!;
        Assert.Equal((3, "acme", "ACME"), (t.Version, t.CompanyId, t.CompanyName));
        // A 6-digit "#112233" gets the opaque alpha FF. An 8-digit "80AABBCC" is kept as ARGB. The
        // text "xyz" and the number 5 are dropped.
        Assert.Equal(new Dictionary<string, uint> { ["primary"] = 0xFF112233, ["accent"] = 0x80AABBCC }, t.Colors);
    }

    [Fact]
    public void ParseFeedNeedsHttpsAFullShaAndASizeInBounds()
    {
        const string url = "https://127.0.0.1/pack.zip";
        // Builds a feed JSON where the pack URL, the hash length in characters and the size can be
        // varied one at a time.
        static CompanyThemeFeed? Feed(string pack = url, int sha = 64, long size = 10) => CompanyTheme.ParseFeed(
            $$"""{"version":2,"pack":"{{pack}}","sha256":"{{new string('A', sha)}}","size":{{size}}}""");
        // The uppercase hash comes back lowercased.
        Assert.Equal(new CompanyThemeFeed(2, url, new string('a', 64), 10), Feed());
        // MaxPackSize itself is accepted, while 0 and MaxPackSize + 1 are rejected below.
        Assert.NotNull(Feed(size: CompanyTheme.MaxPackSize));
        Assert.Null(Feed("http://127.0.0.1/pack.zip"));
        Assert.Null(Feed(sha: 63));
        Assert.Null(Feed(size: 0));
        Assert.Null(Feed(size: CompanyTheme.MaxPackSize + 1));
        Assert.Null(CompanyTheme.ParseFeed("<html>502</html>"));
        // A size given as a JSON string, with no version either, gives null.
        Assert.Null(CompanyTheme.ParseFeed($$"""{"pack":"{{url}}","sha256":"{{new string('a', 64)}}","size":"10"}"""));
    }

    [Fact]
    public void MapColorShiftsNearColorsAndLeavesFarOnes()
    {
        var map = new List<(uint, uint)> { (0x102030, 0x405060) };
        // An exact match is replaced, and the alpha 0x80 is kept.
        Assert.Equal(0x80405060u, CompanyTheme.MapColor(0x80102030, map));
        // 0x0E1E2E is 2 below 0x102030 in every channel and maps to 0x3E4E5E, which is 2 below
        // 0x405060, so the offset carries over. White is far from the map entry and stays
        // unchanged.
        Assert.Equal(0xFF3E4E5Eu, CompanyTheme.MapColor(0xFF0E1E2E, map));
        Assert.Equal(0xFFFFFFFFu, CompanyTheme.MapColor(0xFFFFFFFF, map));
    }
}

/*
 * Checks that reading the update manifest yields an offer only when the named entry exists and its
 * version is newer than the installed one.
 */
using DateRail.Core.Updates;

namespace DateRail.Tests.Core;

public class UpdateTests
{
    const string Manifest = """
        {"DateRail-Linux": {"version": "1.10.0", "files": {"deb": {"url": "https://u/d.deb", "sha256": "ab12", "size": 123}}},
         "DateRail": {"version": "1.0.0", "files": {"exe": {"url": "https://u/d.exe", "sha256": "cd34", "size": 456}}}}
        """;

    [Fact]
    public void OffersOnlyANewerVersionOfItsEntry()
    {
        Assert.Equal(new UpdateOffer("1.10.0", "https://u/d.deb", "ab12", 123),
            UpdateManifest.Read(Manifest, "DateRail-Linux", "deb", new Version(1, 9, 3)));
        // A four-part installed version equal to the manifest's three-part 1.10.0 must count as
        // current, not older.
        Assert.Null(UpdateManifest.Read(Manifest, "DateRail-Linux", "deb", new Version(1, 10, 0, 0)));
        Assert.Null(UpdateManifest.Read(Manifest, "DateRail", "exe", new Version(1, 2)));
        Assert.Null(UpdateManifest.Read(Manifest, "DateRail-Mac", "deb", new Version(0, 1)));
    }
}

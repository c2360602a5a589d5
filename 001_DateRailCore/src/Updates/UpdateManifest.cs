namespace DateRail.Core.Updates;

// SKELETON (added by the App helper so UpdateService compiles): filled in by issue 3.
public static class UpdateManifest
{
    public static UpdateOffer? Read(string json, string entry, string fileKey, Version current) => throw new NotImplementedException();
}

namespace EvreRia;

// Override points for the test build: the update host is the stand-in, the key is the one the tests sign with.
internal static class TestOverrides
{
    public static string?[]? Bases => [Tests.Portal.Updates];

    public static string? PublicKeyPem => Tests.Portal.Key.PublicKeyPem;

    /// <summary>No build carries a site override: each call is handed the site URL.</summary>
    public static string? Site => null;
}

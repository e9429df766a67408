namespace EvreRia;

// Override points for test builds; a release build returns null everywhere.
internal static class TestOverrides
{
    /// <summary>Download bases override; a release build keeps null.</summary>
    public static string?[]? Bases => null;

    /// <summary>Pinned public key override (debug only); a release build keeps null.</summary>
    public static string? PublicKeyPem => null;

    /// <summary>No build carries a site override.</summary>
    public static string? Site => null;
}

/*
 * Maps signing key ids to PEM public keys through a read-only dictionary, and supplies a default
 * registry that holds one production key and matches key ids ordinally and case-sensitively.
 */
namespace Backend.Services;

public sealed class StaticLicensePublicKeyRegistry : ILicensePublicKeyRegistry
{
    private readonly IReadOnlyDictionary<string, string> _publicKeysById;

    public StaticLicensePublicKeyRegistry(
        IReadOnlyDictionary<string, string> publicKeysById)
    {
        _publicKeysById = publicKeysById;
    }

    public bool TryGetPublicKeyPem(string keyId, out string publicKeyPem)
    {
        // On a miss, TryGetValue leaves the out value null despite the non-null signature; callers
        // read it only when true is returned.
        return _publicKeysById.TryGetValue(keyId, out publicKeyPem!);
    }
}

public static class LicensePublicKeys
{
    public const string Production2026KeyId = "valneren-prod-2026-01";

    private const string Production2026PublicKeyPem = """
    -----BEGIN PUBLIC KEY-----
    MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE/jAHAsZUjw0zDZnbNVp7cFq4XOkQ
    5mtPPwFBj2V6axkfaW/KbFLP85iUejL8Ra4X0sMjPR8IllNksee8gADBlA==
    -----END PUBLIC KEY-----
    """;

    public static ILicensePublicKeyRegistry DefaultRegistry { get; } =
        new StaticLicensePublicKeyRegistry(
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                [Production2026KeyId] = Production2026PublicKeyPem
            });
}

using System.Text.Json.Serialization;

namespace Backend.Services;

/// <summary>
/// Envelope shape after parsing; Payload is what the signature covers, re-serialized canonically
/// rather than taken from the raw bytes.
/// </summary>
public sealed record LicenseEnvelope(
    int FormatVersion,
    string Algorithm,
    string KeyId,
    LicensePayload Payload,
    string Signature);

public sealed record LicenseVerificationResult(
    string Status,
    LicensePayload? Payload = null,
    string? KeyId = null)
{
    public bool IsValid => string.Equals(Status, "valid", StringComparison.Ordinal);
}

/// <summary>
/// Looks up the PEM public key that verifies licences signed under a key id.
/// </summary>
public interface ILicensePublicKeyRegistry
{
    bool TryGetPublicKeyPem(string keyId, out string publicKeyPem);
}

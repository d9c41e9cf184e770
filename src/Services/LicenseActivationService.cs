/*
 * Verifies offline activation keys of the form prefix.payload.signature. The key is split on dots,
 * and both segments are decoded from URL-safe base64 by Base64Url. The payload bytes are checked
 * against an ECDSA public key in PEM form with SHA-256. Only after that are they deserialized into
 * ActivationLicenseMetadata and checked for required fields. The records define the JSON shapes of
 * requests, signed metadata and activation results.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Backend.Services;

/// <summary>
/// JSON names come from the attributes, so renaming a property does not change the wire format.
/// </summary>
public sealed record ActivationRequest(
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("productId")] string ProductId,
    [property: JsonPropertyName("machineId")] string MachineId,
    [property: JsonPropertyName("generatedAtUtc")] string GeneratedAtUtc,
    [property: JsonPropertyName("activationRequest")] string ActivationRequestCode);

/// <summary>
/// Metadata that is signed into the key payload; CustomerId and ExpiresAtUtc may be absent and stay
/// null.
/// </summary>
public sealed record ActivationLicenseMetadata(
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("productId")] string ProductId,
    [property: JsonPropertyName("machineId")] string MachineId,
    [property: JsonPropertyName("issuedAtUtc")] string IssuedAtUtc,
    [property: JsonPropertyName("customerId")] string? CustomerId,
    [property: JsonPropertyName("orderId")] string OrderId,
    [property: JsonPropertyName("licenseType")] string LicenseType,
    [property: JsonPropertyName("features")] string[] Features,
    [property: JsonPropertyName("expiresAtUtc")] string? ExpiresAtUtc);

public sealed record LicenseActivationResult(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("data")] EntitlementState Data,
    [property: JsonPropertyName("error")] string? Error,
    [property: JsonPropertyName("status")] string Status);

internal sealed class OfflineActivationVerifier
{
    public const int SupportedPayloadVersion = 1;
    /// <summary>
    /// The first dot-separated segment must equal this exactly, compared ordinally and
    /// case-sensitively.
    /// </summary>
    public const string ActivationKeyPrefix = "BH-ACT-1";

    private const string DefaultPublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEmWz6lWF9ZMas8RCjf9VFnqg8FPCr
c19Angh+tY2UbtWoHGAD/S5xNummRZuk3E1VNtGOc6KRWpaTWFtze2gPPA==
-----END PUBLIC KEY-----
""";

    private static readonly JsonSerializerOptions PayloadJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly string _publicKeyPem;

    public OfflineActivationVerifier(string? publicKeyPem = null)
    {
        // A null, empty or whitespace-only argument falls back to the embedded default key.
        _publicKeyPem = string.IsNullOrWhiteSpace(publicKeyPem) ? DefaultPublicKeyPem : publicKeyPem;
    }

    /// <summary>
    /// Returns true only when format, signature and payload all pass. If the field check fails,
    /// payload still holds the deserialized object, so only the return value signals success.
    /// </summary>
    public bool TryVerify(string activationKey, out ActivationLicenseMetadata? payload, out string error)
    {
        payload = null;
        error = "";

        // TrimEntries strips spaces around each segment. A key with extra dots yields more than
        // three parts and is rejected.
        var parts = activationKey.Trim().Split('.', StringSplitOptions.TrimEntries);
        if (parts.Length != 3 || !string.Equals(parts[0], ActivationKeyPrefix, StringComparison.Ordinal))
        {
            error = "Activation key format is invalid.";
            return false;
        }

        byte[] payloadBytes;
        byte[] signatureBytes;
        try
        {
            // FromBase64String throws on bad characters or an impossible length, and the catch
            // maps this to a format error.
            payloadBytes = Base64Url.Decode(parts[1]);
            signatureBytes = Base64Url.Decode(parts[2]);
        }
        catch
        {
            error = "Activation key format is invalid.";
            return false;
        }

        try
        {
            // A fresh ECDsa is created and disposed on each call. A malformed PEM makes
            // ImportFromPem throw, which is reported as an invalid signature.
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(_publicKeyPem);
            // The signature is checked over the raw decoded bytes before any JSON parsing, so
            // unsigned content is never deserialized. This overload expects the fixed-length r||s
            // signature format.
            if (!ecdsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256))
            {
                error = "Activation key signature is invalid.";
                return false;
            }
        }
        catch
        {
            error = "Activation key signature is invalid.";
            return false;
        }

        try
        {
            // The attributes override the camelCase policy. Malformed JSON throws and lands in the
            // catch below.
            payload = JsonSerializer.Deserialize<ActivationLicenseMetadata>((ReadOnlySpan<byte>)payloadBytes, PayloadJsonOptions);
            // Any positive Version is accepted, and OrderId, LicenseType and Features are not
            // checked here.
            if (payload == null
                || payload.Version <= 0
                || string.IsNullOrWhiteSpace(payload.ProductId)
                || string.IsNullOrWhiteSpace(payload.MachineId)
                || string.IsNullOrWhiteSpace(payload.IssuedAtUtc))
            {
                error = "Activation key payload is invalid.";
                return false;
            }
        }
        catch
        {
            error = "Activation key payload is invalid.";
            return false;
        }

        return true;
    }
}
internal static class Base64Url
{
    public static string Encode(Byte[] bytes)
    {
        // Example: bytes FB FF encode to "+/8=", which becomes "-_8".
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    public static Byte[] Decode(String value)
    {
        var normalized = value.Replace('-', '+').Replace('_', '/');
        // Restores the padding that Encode dropped. A length of 3 needs one '=' ("-_8" becomes
        // "+/8="), 2 needs two, 0 needs none, and 1 gets three, which FromBase64String rejects.
        var padding = (4 - normalized.Length % 4) % 4;
        if (padding > 0) normalized += new String('=', padding);
        return Convert.FromBase64String(normalized);
    }
}

/*
 * Checks an activation key made of a prefix, a dot and a base64url JSON envelope, and reports one
 * status string for the first rule the key breaks. Verify decodes the text. TryParseEnvelope and
 * its helpers build the records and reject unknown, duplicate, missing or mistyped fields.
 * ValidatePayloadShape then enforces value formats. Only after that is the signature checked,
 * against the payload re-serialized by LicenseCanonicalJson and with the key looked up by key id.
 * Product and date checks run last, against the injected clock. Once an envelope parses, every
 * result carries its payload and key id, but only a valid result has passed signature
 * verification.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Backend.Infrastructure;

namespace Backend.Services;

public sealed partial class LicenseVerifier
{
    /// <summary>
    /// The text before the single dot in an activation key must equal this value ordinally. The
    /// prefix contains no dot itself, which the split in Verify relies on.
    /// </summary>
    public const string ActivationKeyPrefix = "BH-LIC-1";
    public const string SupportedAlgorithm = "ECDSA-P256-SHA256";
    public const int SupportedFormatVersion = 1;
    public const int SupportedPayloadSchemaVersion = 1;
    public const string SupportedProductId = "telreza";

    private readonly ILicensePublicKeyRegistry _publicKeyRegistry;
    private readonly IClock _clock;
    private readonly string _productId;

    /// <summary>
    /// Every argument is optional. Null falls back to the built-in key registry and the system
    /// clock, so a parameterless construction uses the shipped key and real time, while other
    /// registries or clocks can be injected.
    /// </summary>
    public LicenseVerifier(
        ILicensePublicKeyRegistry? publicKeyRegistry = null,
        IClock? clock = null,
        string productId = SupportedProductId)
    {
        _publicKeyRegistry = publicKeyRegistry ?? LicensePublicKeys.DefaultRegistry;
        _clock = clock ?? SystemClock.Instance;
        _productId = productId;
    }

    public LicenseVerificationResult Verify(string? activationKey)
    {
        if (string.IsNullOrWhiteSpace(activationKey))
        {
            return Result("malformed");
        }

        // After trimming, exactly one dot is allowed and it may not come first: "BH-LIC-1.abc"
        // splits into prefix and body, while ".abc", "a.b.c" and a key with no dot (IndexOf gives
        // -1) are all malformed.
        var normalizedKey = activationKey.Trim();
        var separatorIndex = normalizedKey.IndexOf('.');
        if (
            separatorIndex <= 0 ||
            separatorIndex != normalizedKey.LastIndexOf('.'))
        {
            return Result("malformed");
        }

        if (!string.Equals(
                normalizedKey[..separatorIndex],
                ActivationKeyPrefix,
                StringComparison.Ordinal))
        {
            return Result("malformed");
        }

        // ASCII whitespace inside the body is removed before decoding, so a key wrapped across
        // lines still decodes. Whitespace inside the prefix is not tolerated.
        if (!TryDecodeBase64Url(
                StripAsciiWhitespace(normalizedKey[(separatorIndex + 1)..]),
                out var envelopeBytes))
        {
            return Result("malformed");
        }

        var parseStatus = TryParseEnvelope(envelopeBytes, out var envelope);
        if (parseStatus is not null)
        {
            return Result(parseStatus);
        }

        // From this point on, results include the parsed payload and key id even though the
        // signature has not yet been checked.
        if (envelope!.FormatVersion != SupportedFormatVersion ||
            envelope.Payload.SchemaVersion != SupportedPayloadSchemaVersion)
        {
            return Result("unsupportedFormat", envelope.Payload, envelope.KeyId);
        }

        // Format rules run before the signature check, so a correctly signed payload with, say,
        // unsorted features still ends as invalidPayload.
        var payloadStatus = ValidatePayloadShape(envelope.Payload);
        if (payloadStatus is not null)
        {
            return Result(payloadStatus, envelope.Payload, envelope.KeyId);
        }

        if (!string.Equals(
                envelope.Algorithm,
                SupportedAlgorithm,
                StringComparison.Ordinal))
        {
            return Result("unsupportedAlgorithm", envelope.Payload, envelope.KeyId);
        }

        if (!_publicKeyRegistry.TryGetPublicKeyPem(
                envelope.KeyId,
                out var publicKeyPem))
        {
            return Result("unknownKey", envelope.Payload, envelope.KeyId);
        }

        // A P-256 signature in IEEE P1363 form is r and s as two 32-byte big-endian integers, 64
        // bytes in all, or 86 unpadded base64url characters. Any other decoded length fails before
        // the key is loaded.
        if (!TryDecodeBase64Url(envelope.Signature, out var signatureBytes) ||
            signatureBytes.Length != 64)
        {
            return Result("invalidSignature", envelope.Payload, envelope.KeyId);
        }

        // The signature covers this re-serialization, not the received bytes. Field order and
        // spacing in the incoming JSON therefore do not matter, but every value, including how the
        // writer escapes strings, must match what the signer produced.
        var canonicalPayload = LicenseCanonicalJson.SerializePayload(
            envelope.Payload);
        if (!VerifyP1363Signature(
                publicKeyPem,
                canonicalPayload,
                signatureBytes))
        {
            return Result("invalidSignature", envelope.Payload, envelope.KeyId);
        }

        // The product check comes after signature verification, so wrongProduct is reported only
        // for a licence whose signature verified.
        if (!string.Equals(
                envelope.Payload.ProductId,
                _productId,
                StringComparison.Ordinal))
        {
            return Result("wrongProduct", envelope.Payload, envelope.KeyId);
        }

        // Dates count as whole days starting at midnight UTC. A licence becomes usable at 00:00
        // UTC on its issuedAt day and stops at 00:00 UTC on its expiresAt day, so the expiry day
        // itself already counts as expired.
        var utcNow = _clock.UtcNow.ToUniversalTime();
        var issuedAt = ContractDateStartUtc(envelope.Payload.IssuedAt);
        if (utcNow < issuedAt)
        {
            return Result("notYetValid", envelope.Payload, envelope.KeyId);
        }

        if (envelope.Payload.ExpiresAt is not null)
        {
            var expiresAt = ContractDateStartUtc(envelope.Payload.ExpiresAt);
            if (utcNow >= expiresAt)
            {
                return Result("expired", envelope.Payload, envelope.KeyId);
            }
        }

        return Result("valid", envelope.Payload, envelope.KeyId);
    }

    private static LicenseVerificationResult Result(
        string status,
        LicensePayload? payload = null,
        string? keyId = null)
    {
        return new LicenseVerificationResult(status, payload, keyId);
    }

    private static bool VerifyP1363Signature(
        string publicKeyPem,
        byte[] payloadBytes,
        byte[] signature)
    {
        // Any exception, such as a PEM that does not hold an EC key, turns into false, so key
        // problems surface as invalidSignature instead of escaping Verify.
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem.AsSpan());

            return ecdsa.VerifyData(
                payloadBytes,
                signature,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null on success with envelope set, and otherwise a status. It returns malformed for
    /// unparsable JSON, a non-object root, a missing field, or a first occurrence of a field with
    /// the wrong type. It returns invalidPayload for a repeated or unknown field. For a bad
    /// payload, it returns whatever status TryParsePayload reports.
    /// </summary>
    private static string? TryParseEnvelope(
        byte[] envelopeBytes,
        out LicenseEnvelope? envelope)
    {
        envelope = null;

        try
        {
            using var document = JsonDocument.Parse(envelopeBytes);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return "malformed";
            }

            int formatVersion = 0;
            string? algorithm = null;
            string? keyId = null;
            LicensePayload? payload = null;
            string? signature = null;
            bool hasFormatVersion = false;
            bool hasAlgorithm = false;
            bool hasKeyId = false;
            bool hasPayload = false;
            bool hasSignature = false;

            foreach (var property in root.EnumerateObject())
            {
                // The guarded cases accept the first valid occurrence of each field. The unguarded
                // cases further down catch whatever fell through, and use the flag to tell a
                // repeated field (flag already set) from a first occurrence that is mistyped or
                // blank.
                switch (property.Name)
                {
                    case "formatVersion"
                        when !hasFormatVersion &&
                             TryGetInt32(property.Value, out formatVersion):
                        hasFormatVersion = true;
                        break;
                    case "algorithm"
                        when !hasAlgorithm &&
                             TryGetRequiredString(property.Value, out algorithm):
                        hasAlgorithm = true;
                        break;
                    case "keyId"
                        when !hasKeyId &&
                             TryGetRequiredString(property.Value, out keyId):
                        hasKeyId = true;
                        break;
                    // The payload case is guarded only against a repeat, so TryParsePayload's own
                    // status, such as unsupportedFormat, is passed back unchanged.
                    case "payload" when !hasPayload:
                        var payloadStatus = TryParsePayload(
                            property.Value,
                            out payload);
                        if (payloadStatus is not null)
                        {
                            return payloadStatus;
                        }

                        hasPayload = true;
                        break;
                    case "signature"
                        when !hasSignature &&
                             TryGetRequiredString(property.Value, out signature):
                        hasSignature = true;
                        break;
                    case "formatVersion":
                        return hasFormatVersion ? "invalidPayload" : "malformed";
                    case "algorithm":
                        return hasAlgorithm ? "invalidPayload" : "malformed";
                    case "keyId":
                        return hasKeyId ? "invalidPayload" : "malformed";
                    case "payload":
                        return "invalidPayload";
                    case "signature":
                        return hasSignature ? "invalidPayload" : "malformed";
                    default:
                        return "invalidPayload";
                }
            }

            if (!hasFormatVersion || !hasAlgorithm || !hasKeyId ||
                !hasPayload || !hasSignature)
            {
                return "malformed";
            }

            envelope = new LicenseEnvelope(
                formatVersion,
                algorithm!,
                keyId!,
                payload!,
                signature!);
            return null;
        }
        catch (JsonException)
        {
            return "malformed";
        }
    }

    /// <summary>
    /// Parses the payload object strictly. Each of the nine fields must appear exactly once with
    /// the right JSON type, and any other property name is rejected with invalidPayload.
    /// </summary>
    private static string? TryParsePayload(
        JsonElement element,
        out LicensePayload? payload)
    {
        payload = null;
        if (element.ValueKind != JsonValueKind.Object)
        {
            return "invalidPayload";
        }

        int schemaVersion = 0;
        string? licenseId = null;
        string? productId = null;
        LicenseCustomer? customer = null;
        string? edition = null;
        string? issuedAt = null;
        string? expiresAt = null;
        string[]? features = null;
        int maxDevices = 0;
        bool hasSchemaVersion = false;
        bool hasLicenseId = false;
        bool hasProductId = false;
        bool hasCustomer = false;
        bool hasEdition = false;
        bool hasIssuedAt = false;
        bool hasExpiresAt = false;
        bool hasFeatures = false;
        bool hasMaxDevices = false;
        var names = new HashSet<string>(StringComparer.Ordinal);

        foreach (var property in element.EnumerateObject())
        {
            // HashSet.Add returns false for a name already seen, which catches duplicates before
            // the switch could overwrite the earlier value.
            if (!names.Add(property.Name))
            {
                return "invalidPayload";
            }

            switch (property.Name)
            {
                case "schemaVersion":
                    if (!TryGetInt32(property.Value, out schemaVersion))
                    {
                        return "invalidPayload";
                    }

                    hasSchemaVersion = true;
                    break;
                case "licenseId":
                    if (!TryGetRequiredString(property.Value, out licenseId))
                    {
                        return "invalidPayload";
                    }

                    hasLicenseId = true;
                    break;
                case "productId":
                    if (!TryGetRequiredString(property.Value, out productId))
                    {
                        return "invalidPayload";
                    }

                    hasProductId = true;
                    break;
                case "customer":
                    var customerStatus = TryParseCustomer(
                        property.Value,
                        out customer);
                    if (customerStatus is not null)
                    {
                        return customerStatus;
                    }

                    hasCustomer = true;
                    break;
                case "edition":
                    if (!TryGetRequiredString(property.Value, out edition))
                    {
                        return "invalidPayload";
                    }

                    hasEdition = true;
                    break;
                case "issuedAt":
                    if (!TryGetRequiredString(property.Value, out issuedAt))
                    {
                        return "invalidPayload";
                    }

                    hasIssuedAt = true;
                    break;
                case "expiresAt":
                    // The flag is set before the value check because expiresAt must be present but
                    // may be JSON null. A missing key fails the completeness check below, while an
                    // explicit null is accepted.
                    hasExpiresAt = true;
                    if (property.Value.ValueKind == JsonValueKind.Null)
                    {
                        expiresAt = null;
                    }
                    else if (!TryGetRequiredString(property.Value, out expiresAt))
                    {
                        return "invalidPayload";
                    }

                    break;
                case "features":
                    if (!TryParseStringArray(property.Value, out features))
                    {
                        return "invalidPayload";
                    }

                    hasFeatures = true;
                    break;
                case "maxDevices":
                    if (!TryGetInt32(property.Value, out maxDevices))
                    {
                        return "invalidPayload";
                    }

                    hasMaxDevices = true;
                    break;
                default:
                    return "invalidPayload";
            }
        }

        if (!hasSchemaVersion || !hasLicenseId || !hasProductId ||
            !hasCustomer || !hasEdition || !hasIssuedAt || !hasExpiresAt ||
            !hasFeatures || !hasMaxDevices)
        {
            return "invalidPayload";
        }

        // The version is checked only after every field is present and well typed. An incomplete
        // payload therefore reports invalidPayload even with a wrong version, while a complete one
        // with version 2 reports unsupportedFormat.
        if (schemaVersion != SupportedPayloadSchemaVersion)
        {
            return "unsupportedFormat";
        }

        payload = new LicensePayload(
            schemaVersion,
            licenseId!,
            productId!,
            customer!,
            edition!,
            issuedAt!,
            expiresAt,
            features!,
            maxDevices);
        return null;
    }

    /// <summary>
    /// The customer object needs a non-blank id string and may carry a non-blank reference string.
    /// A reference given as JSON null, as a number or as blank text is rejected, which matches the
    /// canonical writer omitting a null reference.
    /// </summary>
    private static string? TryParseCustomer(
        JsonElement element,
        out LicenseCustomer? customer)
    {
        customer = null;
        if (element.ValueKind != JsonValueKind.Object)
        {
            return "invalidPayload";
        }

        string? id = null;
        string? reference = null;
        bool hasId = false;
        var names = new HashSet<string>(StringComparer.Ordinal);

        foreach (var property in element.EnumerateObject())
        {
            if (!names.Add(property.Name))
            {
                return "invalidPayload";
            }

            switch (property.Name)
            {
                case "id" when TryGetRequiredString(property.Value, out id):
                    hasId = true;
                    break;
                case "reference"
                    when TryGetRequiredString(property.Value, out reference):
                    break;
                case "id" or "reference":
                    return "invalidPayload";
                default:
                    return "invalidPayload";
            }
        }

        if (!hasId)
        {
            return "invalidPayload";
        }

        customer = new LicenseCustomer(id!, reference);
        return null;
    }

    /// <summary>
    /// Checks what the parser cannot: identifiers must be printable ASCII, edition must be lower
    /// kebab case and also exactly "personal", dates must be real yyyy-MM-dd days, maxDevices must
    /// be at least 1, and features must be sorted.
    /// </summary>
    private static string? ValidatePayloadShape(LicensePayload payload)
    {
        if (!IsSafeContractString(payload.LicenseId) ||
            !IsSafeContractString(payload.ProductId) ||
            !IsSafeContractString(payload.Customer.Id) ||
            (payload.Customer.Reference is not null &&
             !IsSafeContractString(payload.Customer.Reference)) ||
            !IsLowerKebabCase(payload.Edition) ||
            !IsValidContractDate(payload.IssuedAt) ||
            (payload.ExpiresAt is not null &&
             !IsValidContractDate(payload.ExpiresAt)) ||
            payload.MaxDevices < 1)
        {
            return "invalidPayload";
        }

        if (payload.Edition != "personal")
        {
            return "invalidPayload";
        }

        // Features must be lower kebab case and in strictly increasing ordinal order, which also
        // rules out duplicates. ["offline","reports"] passes, while ["reports","offline"] and
        // ["reports","reports"] fail. An empty list passes.
        string? previous = null;
        foreach (var feature in payload.Features)
        {
            if (!IsLowerKebabCase(feature) ||
                previous is not null &&
                string.CompareOrdinal(previous, feature) >= 0)
            {
                return "invalidPayload";
            }

            previous = feature;
        }

        return null;
    }

    /// <summary>
    /// Builds the array only if every element is a non-blank JSON string. One bad element fails the
    /// whole array, and an empty array succeeds with no values.
    /// </summary>
    private static bool TryParseStringArray(
        JsonElement element,
        out string[]? values)
    {
        values = null;
        if (element.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        var parsed = new List<string>();
        foreach (var entry in element.EnumerateArray())
        {
            if (!TryGetRequiredString(entry, out var value))
            {
                return false;
            }

            parsed.Add(value!);
        }

        values = parsed.ToArray();
        return true;
    }

    /// <summary>
    /// Succeeds only for JSON numbers that fit in Int32. A quoted "1" or an out-of-range number
    /// such as 3000000000 fails and leaves value at 0.
    /// </summary>
    private static bool TryGetInt32(JsonElement element, out int value)
    {
        if (element.ValueKind == JsonValueKind.Number &&
            element.TryGetInt32(out value))
        {
            return true;
        }

        value = 0;
        return false;
    }

    /// <summary>
    /// Non-string kinds, including JSON null, give a null value. An empty or whitespace-only string
    /// is still returned in value but reported as false.
    /// </summary>
    private static bool TryGetRequiredString(JsonElement element, out string? value)
    {
        value = element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;
        return !string.IsNullOrWhiteSpace(value);
    }

    /// <summary>
    /// Printable ASCII with no surrounding spaces, so identifiers carried in a licence can be shown
    /// and stored as they are.
    /// </summary>
    private static bool IsSafeContractString(string? value)
    {
        // The range check below allows space through tilde (0x20 to 0x7E), so tabs, control
        // characters and non-ASCII letters fail. Inner spaces are allowed: "ab 1" passes, while "
        // ab" and "ab " fail.
        if (string.IsNullOrWhiteSpace(value) || value[0] == ' ' || value[^1] == ' ')
        {
            return false;
        }

        foreach (var character in value)
        {
            if (character < ' ' || character > '~')
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsLowerKebabCase(string? value)
    {
        // Accepts lowercase ASCII letters and digits joined by single hyphens: "pro-2" passes,
        // while "-pro", "pro-", "pro--2" and "Pro" fail.
        if (string.IsNullOrWhiteSpace(value) || value[0] == '-' ||
            value[^1] == '-')
        {
            return false;
        }

        var previousWasHyphen = false;
        foreach (var character in value)
        {
            if (character == '-')
            {
                if (previousWasHyphen)
                {
                    return false;
                }

                previousWasHyphen = true;
                continue;
            }

            previousWasHyphen = false;
            if (!((character >= 'a' && character <= 'z') ||
                  (character >= '0' && character <= '9')))
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsValidContractDate(string? value)
    {
        // The length and dash positions fix the shape before parsing. TryParseExact then rejects
        // impossible days such as month 13, or day 31 in a 30-day month.
        return value is { Length: 10 } &&
               value[4] == '-' &&
               value[7] == '-' &&
               DateOnly.TryParseExact(
                   value,
                   "yyyy-MM-dd",
                   CultureInfo.InvariantCulture,
                   DateTimeStyles.None,
                   out _);
    }

    /// <summary>
    /// Returns midnight UTC at the start of the given day. ParseExact throws on bad input, so this
    /// is called only after ValidatePayloadShape has accepted the date.
    /// </summary>
    private static DateTimeOffset ContractDateStartUtc(string value)
    {
        var date = DateOnly.ParseExact(
            value,
            "yyyy-MM-dd",
            CultureInfo.InvariantCulture);
        return new DateTimeOffset(
            date.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc));
    }

    /// <summary>
    /// Removes only tab, line feed, form feed, carriage return and space. Other whitespace, such as
    /// a non-breaking space, is kept and then fails the base64url alphabet check.
    /// </summary>
    private static string StripAsciiWhitespace(string value)
    {
        var result = new StringBuilder(value.Length);
        foreach (var character in value)
        {
            if (character is not ('\t' or '\n' or '\f' or '\r' or ' '))
            {
                result.Append(character);
            }
        }

        return result.ToString();
    }

    /// <summary>
    /// Accepts unpadded base64url only. Any '=' fails, as does any character outside A-Z, a-z, 0-9,
    /// '-' and '_'. A length of 1 mod 4 is also rejected, because no byte count encodes to that
    /// length.
    /// </summary>
    private static bool TryDecodeBase64Url(string value, out byte[] bytes)
    {
        bytes = [];
        if (string.IsNullOrWhiteSpace(value) ||
            value.Contains('=') ||
            value.Length % 4 == 1)
        {
            return false;
        }

        foreach (var character in value)
        {
            var urlAlphabet = (character >= 'A' && character <= 'Z') ||
                              (character >= 'a' && character <= 'z') ||
                              (character >= '0' && character <= '9') ||
                              character == '-' || character == '_';
            if (!urlAlphabet)
            {
                return false;
            }
        }

        try
        {
            // Maps the URL alphabet to standard base64 and restores padding for Convert. A
            // 22-character value has remainder 2 and gets "==", giving 24 characters that decode
            // to 16 bytes. A value with remainder 3 gets a single '='.
            var normalized = value.Replace('-', '+').Replace('_', '/');
            var remainder = normalized.Length % 4;
            if (remainder > 0)
            {
                normalized = normalized + new string(
                    '=',
                    4 - remainder);
            }
            bytes = Convert.FromBase64String(normalized);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}

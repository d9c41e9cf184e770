/*
 * Produces the exact bytes that licence signatures cover: compact UTF-8 JSON written field by
 * field in a fixed order, however the incoming JSON was laid out. Both public methods share
 * WritePayload, so the payload inside a serialized envelope matches SerializePayload byte for
 * byte. Each call owns its own stream and writer and returns a new array after flushing.
 */
using System.Text.Json;

namespace Backend.Services;

internal static class LicenseCanonicalJson
{
    public static byte[] SerializePayload(LicensePayload payload)
    {
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(
            stream,
            new JsonWriterOptions { Indented = false });

        WritePayload(writer, payload);

        writer.Flush();
        return stream.ToArray();
    }

    public static byte[] SerializeEnvelope(LicenseEnvelope envelope)
    {
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(
            stream,
            new JsonWriterOptions { Indented = false });

        writer.WriteStartObject();
        writer.WriteNumber("formatVersion", envelope.FormatVersion);
        writer.WriteString("algorithm", envelope.Algorithm);
        writer.WriteString("keyId", envelope.KeyId);
        writer.WritePropertyName("payload");
        WritePayload(writer, envelope.Payload);
        writer.WriteString("signature", envelope.Signature);
        writer.WriteEndObject();

        writer.Flush();
        return stream.ToArray();
    }

    private static void WritePayload(Utf8JsonWriter writer, LicensePayload payload)
    {
        writer.WriteStartObject();
        writer.WriteNumber("schemaVersion", payload.SchemaVersion);
        writer.WriteString("licenseId", payload.LicenseId);
        writer.WriteString("productId", payload.ProductId);
        writer.WritePropertyName("customer");
        writer.WriteStartObject();
        writer.WriteString("id", payload.Customer.Id);
        // A null reference is left out entirely rather than written as null, and the verifier
        // rejects a JSON null here, so a signed payload must omit the field too.
        if (payload.Customer.Reference is not null)
        {
            writer.WriteString("reference", payload.Customer.Reference);
        }
        writer.WriteEndObject();
        writer.WriteString("edition", payload.Edition);
        writer.WriteString("issuedAt", payload.IssuedAt);
        // expiresAt, by contrast, is always written, as an explicit null when there is no expiry,
        // because the parser requires the key to be present.
        if (payload.ExpiresAt is null)
        {
            writer.WriteNull("expiresAt");
        }
        else
        {
            writer.WriteString("expiresAt", payload.ExpiresAt);
        }
        writer.WritePropertyName("features");
        writer.WriteStartArray();
        // Features are written in stored order; the verifier accepts only lists that are already
        // sorted, so nothing is reordered here.
        foreach (var feature in payload.Features)
        {
            writer.WriteStringValue(feature);
        }
        writer.WriteEndArray();
        writer.WriteNumber("maxDevices", payload.MaxDevices);
        writer.WriteEndObject();
    }
}

/*
 * Immutable positional records describing a license payload and its customer, with value-based
 * equality.
 */
namespace Backend.Services;

public sealed record LicenseCustomer(
    string Id,
    string Reference);

public sealed record LicensePayload(
    int SchemaVersion,
    string LicenseId,
    string ProductId,
    LicenseCustomer Customer,
    string Edition,
    string IssuedAt,
    string ExpiresAt,
    string[] Features,
    int MaxDevices);

/*
 * Holds the feature identifier strings and two immutable records describing trial and license
 * status, each property mapped to an explicit camelCase JSON name. Timestamps and dates travel as
 * strings rather than DateTime values, so whatever builds these records chooses their format. A
 * LicenseEntitlementMetadata can be nested inside an EntitlementState through its License
 * property.
 */
using System.Text.Json.Serialization;

namespace Backend.Services
{
    public static class FeatureIds
    {
        public const string SmartReport = "smart-report";
        public const string AdvancedBudget = "advanced-budget";
        public const string Export = "export";

        /// <summary>
        /// All holds the three feature ids in alphabetical order, which differs from the order of
        /// the constants above.
        /// </summary>
        public static readonly string[] All = new[]
        {
            AdvancedBudget,
            Export,
            SmartReport
        };
    }

    /// <summary>
    /// License is nullable and DaysRemaining is nullable, so a state can be built without a license
    /// and without a remaining-day count; the status flags are separate booleans with no check
    /// tying them together.
    /// </summary>
    public sealed record EntitlementState(
        [property: JsonPropertyName("status")] string Status,
        [property: JsonPropertyName("trialStartedAtUtc")] string TrialStartedAtUtc,
        [property: JsonPropertyName("trialEndsAtUtc")] string TrialEndsAtUtc,
        [property: JsonPropertyName("lastSeenAtUtc")] string LastSeenAtUtc,
        [property: JsonPropertyName("daysRemaining")] int? DaysRemaining,
        [property: JsonPropertyName("isTrialActive")] bool IsTrialActive,
        [property: JsonPropertyName("isExpired")] bool IsExpired,
        [property: JsonPropertyName("isLicensed")] bool IsLicensed,
        [property: JsonPropertyName("features")] string[] Features,
        [property: JsonPropertyName("license")] LicenseEntitlementMetadata? License);

    /// <summary>
    /// Carries license details as strings plus a device limit; its Features array is separate from
    /// the Features array on EntitlementState.
    /// </summary>
    public sealed record LicenseEntitlementMetadata(
        [property: JsonPropertyName("licenseId")] string LicenseId,
        [property: JsonPropertyName("productId")] string ProductId,
        [property: JsonPropertyName("customerId")] string CustomerId,
        [property: JsonPropertyName("customerReference")] string CustomerReference,
        [property: JsonPropertyName("edition")] string Edition,
        [property: JsonPropertyName("issuedAt")] string IssuedAt,
        [property: JsonPropertyName("expiresAt")] string ExpiresAt,
        [property: JsonPropertyName("features")] string[] Features,
        [property: JsonPropertyName("maxDevices")] int MaxDevices,
        [property: JsonPropertyName("keyId")] string KeyId,
        [property: JsonPropertyName("acceptedAtUtc")] string AcceptedAtUtc);
}

/*
 * Decides from a small JSON state file whether the program runs on a licence, a running trial, an
 * expired trial or a trial not yet started. Every read goes through EffectiveNow, and GetState
 * writes the time it used back as LastSeenAtUtc. CheckKey verifies a prefixed offline key itself
 * and hands any other key to LicenseVerifier. GetState re-checks the stored key on each call, so a
 * licence that expires falls back to the trial state. GetActivationRequest builds the code a user
 * sends to obtain a key.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Backend.Services;

/// <summary>
/// The 30-day trial and the licence, kept in DataRoot/entitlement.json. Time never runs backwards
/// for it: the later of now and the last time seen is used and stored, so turning the clock back
/// gives no days.
/// </summary>
public sealed class EntitlementService
{
    public const int TrialDays = 30;
    private const string StateFileName = "entitlement.json";

    private readonly IClock _clock;
    /// <summary>
    /// Passed to OfflineActivationVerifier for prefixed keys; the registry below serves
    /// LicenseVerifier for all other keys.
    /// </summary>
    private readonly string? _activationPublicKeyPem;
    private readonly ILicensePublicKeyRegistry? _licensePublicKeyRegistry;
    private readonly string _statePath;
    private readonly string _vaultPath;

    public EntitlementService(
        IAppPathProvider appPaths,
        IClock clock,
        string? activationPublicKeyPem,
        ILicensePublicKeyRegistry? licensePublicKeyRegistry)
    {
        _clock = clock;
        _activationPublicKeyPem = activationPublicKeyPem;
        _licensePublicKeyRegistry = licensePublicKeyRegistry;
        _statePath = Path.Combine(appPaths.DataRoot, StateFileName);
        _vaultPath = appPaths.VaultFilePath;
    }

    /// <summary>
    /// Stable for this machine: a hash of its name.
    /// </summary>
    public static string MachineId { get; } =
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName))).ToLowerInvariant();

    /// <summary>
    /// Writes only when no trial start is stored, so repeated calls keep the first start.
    /// </summary>
    public void StartTrialIfNotStarted()
    {
        var stored = ReadState();
        if (stored.TrialStartedAtUtc is not null) return;
        stored.TrialStartedAtUtc = EffectiveNow(stored);
        WriteState(stored);
    }

    public EntitlementState GetState()
    {
        var stored = ReadState();
        var now = EffectiveNow(stored);
        // GetState rewrites the file on every call, so it needs a writable DataRoot even when
        // nothing else changed.
        stored.LastSeenAtUtc = now;
        // A vault without a recorded trial (the state file was lost) starts the trial now.
        if (stored.TrialStartedAtUtc is null && File.Exists(_vaultPath)) stored.TrialStartedAtUtc = now;
        WriteState(stored);

        var lastSeen = Format(now);
        var ends = stored.TrialStartedAtUtc?.AddDays(TrialDays);
        var trialStarted = stored.TrialStartedAtUtc is { } start ? Format(start) : "";
        var trialEnds = ends is { } end ? Format(end) : "";
        // The key is re-checked with the stored acceptance time, so the metadata keeps its
        // original AcceptedAt; a key stored without one uses now.
        var license = stored.ActivationKey is null
            ? null
            : CheckKey(stored.ActivationKey, now, stored.AcceptedAtUtc ?? now).License;
        // A valid licence wins over any trial state and supplies its own feature list.
        if (license is not null)
        {
            return new EntitlementState("licensed", trialStarted, trialEnds, lastSeen, null, false, false, true,
                license.Features, license);
        }

        if (ends is null)
        {
            // With no trial start and no vault, the full trial length is offered with every
            // feature.
            return new EntitlementState("notStarted", "", "", lastSeen, TrialDays, false, false, false, FeatureIds.All, null);
        }

        if (now < ends)
        {
            // Rounded up: an end 19.5 days after now gives 20, and any fraction of a last day
            // gives 1.
            var daysRemaining = (int)Math.Ceiling((ends.Value - now).TotalDays);
            return new EntitlementState("trial", trialStarted, trialEnds, lastSeen, daysRemaining, true, false, false,
                FeatureIds.All, null);
        }

        // An ended trial without a licence lists no features.
        return new EntitlementState("expired", trialStarted, trialEnds, lastSeen, 0, false, true, false, [], null);
    }

    public ActivationRequest GetActivationRequest()
    {
        var generatedAt = Format(_clock.UtcNow);
        var request = new { version = 1, productId = LicenseVerifier.SupportedProductId, machineId = MachineId, generatedAtUtc = generatedAt };
        // The code is base64url-encoded UTF-8 JSON of the request; it uses the real clock, not
        // EffectiveNow, and writes no state.
        var code = Base64Url.Encode(JsonSerializer.SerializeToUtf8Bytes(request));
        return new ActivationRequest(1, LicenseVerifier.SupportedProductId, MachineId, generatedAt, code);
    }

    /// <summary>
    /// Only a key that passes every check is stored; a refused key leaves the state as it was.
    /// </summary>
    public LicenseActivationResult ActivateLicenseKey(string? activationKey)
    {
        var stored = ReadState();
        var now = EffectiveNow(stored);
        // A null key is checked as empty text; an accepted key is stored trimmed, with now as its
        // acceptance time.
        var (status, error, license) = CheckKey(activationKey ?? "", now, now);
        if (license is not null)
        {
            stored.ActivationKey = activationKey!.Trim();
            stored.AcceptedAtUtc = now;
            WriteState(stored);
        }

        // The state returned is read after the write, so it already shows the new licence.
        return new LicenseActivationResult(license is not null, GetState(), error, status);
    }

    private (string Status, string? Error, LicenseEntitlementMetadata? License) CheckKey(
        string activationKey, DateTimeOffset now, DateTimeOffset acceptedAt)
    {
        var key = activationKey.Trim();
        // A key starting with the offline prefix and a dot is verified here against this machine;
        // any other key goes to LicenseVerifier below.
        if (key.StartsWith(OfflineActivationVerifier.ActivationKeyPrefix + ".", StringComparison.Ordinal))
        {
            if (!new OfflineActivationVerifier(_activationPublicKeyPem).TryVerify(key, out var payload, out var error))
                return ("invalid", error, null);
            if (payload!.ProductId != LicenseVerifier.SupportedProductId)
                return ("wrongProduct", StatusMessage("wrongProduct"), null);
            if (payload.MachineId != MachineId)
                return ("wrongMachine", "This activation key was issued for another machine.", null);
            // No expiry means no end. An expiry that does not parse counts as expired, and one
            // without an offset is read as UTC.
            if (payload.ExpiresAtUtc is not null
                && (!DateTimeOffset.TryParse(payload.ExpiresAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var expiresAt)
                    || now >= expiresAt))
                return ("expired", StatusMessage("expired"), null);

            return ("valid", null, new LicenseEntitlementMetadata(
                payload.OrderId ?? "", payload.ProductId, payload.CustomerId ?? "", "", payload.LicenseType ?? "",
                payload.IssuedAtUtc, payload.ExpiresAtUtc ?? "", payload.Features ?? [], 1,
                OfflineActivationVerifier.ActivationKeyPrefix, Format(acceptedAt)));
        }

        // A failure status from the verifier is passed through and turned into text by
        // StatusMessage.
        var result = new LicenseVerifier(_licensePublicKeyRegistry, new InstantClock(now)).Verify(key);
        if (!result.IsValid) return (result.Status, StatusMessage(result.Status), null);

        var licence = result.Payload!;
        return ("valid", null, new LicenseEntitlementMetadata(
            licence.LicenseId, licence.ProductId, licence.Customer.Id, licence.Customer.Reference ?? "", licence.Edition,
            licence.IssuedAt, licence.ExpiresAt ?? "", licence.Features, licence.MaxDevices, result.KeyId!,
            Format(acceptedAt)));
    }

    /// <summary>
    /// An unlisted status gets a generic message that names it.
    /// </summary>
    private static string StatusMessage(string status) => status switch
    {
        "malformed" => "The activation key is not in a recognised format.",
        "invalidPayload" => "The licence in this activation key is not valid.",
        "unsupportedFormat" => "This activation key's format is not supported.",
        "unsupportedAlgorithm" => "This activation key's signature algorithm is not supported.",
        "unknownKey" => "This activation key was signed with an unknown key.",
        "invalidSignature" => "The activation key's signature is invalid.",
        "wrongProduct" => "This activation key is for another product.",
        "notYetValid" => "This activation key is not valid yet.",
        "expired" => "This activation key has expired.",
        _ => "The activation key was refused (" + status + ")."
    };

    private DateTimeOffset EffectiveNow(StoredEntitlement stored)
    {
        var now = _clock.UtcNow;
        // If the clock reads a day earlier than the stored last-seen time, the last-seen time is
        // returned unchanged.
        return stored.LastSeenAtUtc is { } lastSeen && lastSeen > now ? lastSeen : now;
    }

    private static string Format(DateTimeOffset value) => value.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// A missing file, or one holding JSON null, gives an empty state with no trial start.
    /// </summary>
    private StoredEntitlement ReadState() =>
        File.Exists(_statePath)
            ? JsonSerializer.Deserialize<StoredEntitlement>(File.ReadAllText(_statePath)) ?? new StoredEntitlement()
            : new StoredEntitlement();

    /// <summary>
    /// Replaces the whole file each time; DataRoot must already exist.
    /// </summary>
    private void WriteState(StoredEntitlement stored) =>
        File.WriteAllText(_statePath, JsonSerializer.Serialize(stored));

    private sealed class StoredEntitlement
    {
        public DateTimeOffset? TrialStartedAtUtc { get; set; }
        public DateTimeOffset? LastSeenAtUtc { get; set; }
        public string? ActivationKey { get; set; }
        public DateTimeOffset? AcceptedAtUtc { get; set; }
    }

    /// <summary>
    /// Lets the licence verifier judge expiry at the same never-backwards time as the trial.
    /// </summary>
    private sealed record InstantClock(DateTimeOffset UtcNow) : IClock
    {
        /// <summary>
        /// Today is the local calendar date of that fixed instant.
        /// </summary>
        public DateTime Today => UtcNow.LocalDateTime.Date;
    }
}

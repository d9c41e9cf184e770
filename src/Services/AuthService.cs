/*
 * Manages the encrypted personal vault and the handlers around it: first setup, unlocking,
 * locking, PIN changes, backup, restore and reset of the personal database. A random 32-byte
 * master key is wrapped twice with AES, once under a PBKDF2 key derived from the PIN and once
 * under one derived from a generated recovery key. Both wrapped copies are kept in a JSON vault
 * file. Unlocking unwraps a copy, hands the key to the session service, and then proves the key by
 * opening the database. Failed PIN checks feed a process-wide counter, guarded by a lock, that
 * imposes growing waits. Handlers take JsonElement input and return anonymous objects with a
 * success flag and either data or a message.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Backend.Data;
using Backend.Infrastructure;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using TextCopy;

namespace Backend.Services;

/// <summary>
/// Instances are thin wrappers over injected services. The PIN lockout fields are static, so every
/// instance in the process shares one failure counter and one retry deadline.
/// </summary>
public class AuthService
{
    /// <summary>
    /// Exposed to clients through GetAuthState and built into PinPattern, so changing it changes
    /// both the accepted input and the reported length.
    /// </summary>
    public const int RequiredPinLength = 6;
    /// <summary>
    /// Stored in the vault on setup and again on every PIN change or reset.
    /// </summary>
    private const int CurrentPinPolicyVersion = 1;
    private const int MasterKeyBytesLength = 32;
    private const string ResetDatabaseConfirmationPhrase = "RESET";
    private const string RestoreBackupConfirmationPhrase = "RESTORE";
    private const string BackupManifestEntryName = "manifest.json";
    private const string BackupDatabaseEntryName = "db/personal_finance.db";
    private const string BackupVaultEntryName = "vault/vault.json";
    /// <summary>
    /// Format and version are compared exactly when a manifest is restored; a package with another
    /// format string or version number is refused.
    /// </summary>
    private const string BackupFormat = "telreza-backup";
    private const int BackupFormatVersion = 1;
    /// <summary>
    /// Anchored at both ends, so the whole PIN must be exactly RequiredPinLength digits; with 6 the
    /// pattern becomes ^\d{6}$.
    /// </summary>
    private static readonly Regex PinPattern = new(@"^\d{" + RequiredPinLength + @"}$", RegexOptions.Compiled);
    private static readonly object PinAttemptSync = new();
    /// <summary>
    /// Consecutive failed PIN checks across all instances. It is cleared by a successful PIN check
    /// and by setup, recovery unlock, restore and database reset.
    /// </summary>
    private static int _failedPinAttempts;
    /// <summary>
    /// MinValue means no wait is pending; GetRetryAfterMs turns any deadline already in the past
    /// into zero.
    /// </summary>
    private static DateTimeOffset _pinRetryAllowedAtUtc = DateTimeOffset.MinValue;
    private readonly IAppPathProvider _appPaths;
    private readonly IClock _clock;
    private readonly EntitlementService _entitlements;
    private readonly BackendSessionService _session;
    private readonly string _vaultPath;
    
    /// <summary>
    /// Static, and based only on whether AppDbContext.MasterKey holds a non-empty string; the
    /// instance handlers consult _session instead.
    /// </summary>
    public static bool IsUnlocked => !string.IsNullOrEmpty(AppDbContext.MasterKey);

    public AuthService(
        IAppPathProvider? appPaths = null,
        IClock? clock = null,
        string? activationPublicKeyPem = null,
        ILicensePublicKeyRegistry? licensePublicKeyRegistry = null,
        BackendSessionService? session = null)
    {
        // Each dependency falls back to a process default when none is injected. Directories are
        // created before the session and entitlement services receive the path provider.
        _appPaths = appPaths ?? AppPaths.Default;
        _clock = clock ?? SystemClock.Instance;
        _appPaths.EnsureWritableDirectoriesExist();
        _session = session ?? new BackendSessionService(_appPaths);
        _entitlements = new EntitlementService(_appPaths, _clock, activationPublicKeyPem, licensePublicKeyRegistry);
        _vaultPath = _appPaths.VaultFilePath;
    }
    
    /// <summary>
    /// True once SetupVault has written the vault file, and false again after ResetDatabase deletes
    /// it.
    /// </summary>
    public object HasPinSetup()
    {
        return new { success = true, data = File.Exists(_vaultPath) };
    }
    
    /// <summary>
    /// Snapshot for the client; pinRetryAfterMs is the remaining lockout in milliseconds, or 0 when
    /// no wait is pending.
    /// </summary>
    public object GetAuthState()
    {
        return new
        {
            success = true,
            data = new
            {
                hasSetup = File.Exists(_vaultPath),
                isUnlocked = _session.IsUnlocked,
                profileName = _session.ActiveProfileName,
                isDemoProfileActive = _session.IsDemoProfileActive,
                pinRetryAfterMs = GetRetryAfterMs(),
                requiredPinLength = RequiredPinLength,
                entitlement = _entitlements.GetState()
            }
        };
    }

    public object GetEntitlementState()
    {
        return new { success = true, data = GetEntitlementStateValue() };
    }

    public EntitlementState GetEntitlementStateValue()
    {
        return _entitlements.GetState();
    }

    public object GetActivationRequest()
    {
        return new { success = true, data = _entitlements.GetActivationRequest() };
    }

    public object ActivateLicenseKey(JsonElement data)
    {
        // A missing activationKey property is passed on as null.
        var activationKey = data.TryGetProperty("activationKey", out var activationKeyProp)
            ? activationKeyProp.GetString()
            : null;
        return _entitlements.ActivateLicenseKey(activationKey);
    }

    /// <summary>
    /// Refuses if a vault already exists, so an existing master key is never overwritten. Otherwise
    /// it validates the PIN, creates the master and recovery keys, writes the vault, activates the
    /// session and initializes the database, undoing the vault if initialization throws.
    /// </summary>
    public object SetupVault(JsonElement data)
    {
        if (File.Exists(_vaultPath)) return new { success = false, message = "Vault already exists." };
        if (!TryReadValidatedPin(data, "pin", out var pin, out var pinError))
        {
            return new { success = false, message = pinError };
        }
        
        // 1. Generate Master Key (32 bytes)
        var masterKey = new byte[MasterKeyBytesLength];
        RandomNumberGenerator.Fill(masterKey);
        
        // 2. Generate Recovery Key (16 bytes -> hex)
        var recoveryBytes = new byte[16];
        RandomNumberGenerator.Fill(recoveryBytes);
        // 16 random bytes give 32 lowercase hex characters. This raw form is the password used for
        // encryption, while the shown form splits it into 8 groups of 4 joined by dashes, 39
        // characters in all.
        var recoveryKeyRaw = Convert.ToHexString(recoveryBytes).ToLowerInvariant();
        var recoveryKeyFormatted = string.Join("-", Enumerable.Range(0, recoveryKeyRaw.Length / 4).Select(i => recoveryKeyRaw.Substring(i * 4, 4)));
        
        // 3. Encrypt Master Key by PIN
        var pinSalt = new byte[16];
        RandomNumberGenerator.Fill(pinSalt);
        // Each wrapping has its own random salt, so the PIN-derived and recovery-derived AES keys
        // differ even if the two passwords were equal.
        var encryptedByPin = EncryptKey(masterKey, pin, pinSalt);
        
        // 4. Encrypt Master Key by Recovery Key
        var recoverySalt = new byte[16];
        RandomNumberGenerator.Fill(recoverySalt);
        var encryptedByRecovery = EncryptKey(masterKey, recoveryKeyRaw, recoverySalt);
        
        var vaultData = new VaultData
        {
            PinPolicyVersion = CurrentPinPolicyVersion,
            Salt = Convert.ToBase64String(pinSalt),
            EncryptedMasterKeyByPin = Convert.ToBase64String(encryptedByPin),
            RecoverySalt = Convert.ToBase64String(recoverySalt),
            EncryptedMasterKeyByRecovery = Convert.ToBase64String(encryptedByRecovery)
        };
        
        // The vault is written before the database is touched. The catch below deletes it again,
        // so a failed setup can be retried instead of stopping at the already-exists check.
        File.WriteAllText(_vaultPath, JsonSerializer.Serialize(vaultData));
        // The session receives the base64 master key before the database context is created below.
        _session.ActivatePersonal(Convert.ToBase64String(masterKey));
        
        // Ensure DB exists and its schema is compatible
        try
        {
            // EnsureCreated builds the schema on a new database, and EnsureCompatible then runs
            // against the same context.
            using var db = _session.CreateDbContext();
            db.Database.EnsureCreated();
            DatabaseSchemaMigrator.EnsureCompatible(db);
            // The trial start and the counter reset happen only after the schema is ready; a throw
            // from any step in this block undoes setup.
            _entitlements.StartTrialIfNotStarted();
            ResetFailedPinAttempts();
        }
        catch (Exception ex)
        {
            // Deleting the vault and locking the session return to the state where HasPinSetup
            // reports false.
            File.Delete(_vaultPath);
            _session.Lock();
            return new
            {
                success = false,
                message = "Failed to initialize secure database under the app data directory. If an old unencrypted 'personal_finance.db' already exists there, delete it before retrying. Error: " + ex.Message
            };
        }
        
        // The recovery key is returned only here; the vault keeps just the master key encrypted
        // under it.
        return new { success = true, recoveryKey = recoveryKeyFormatted };
    }
    
    /// <summary>
    /// PIN format is validated before the lockout check, so a malformed PIN does not count as a
    /// failure. The lockout is checked before the vault is read, so no decryption runs while a wait
    /// is pending.
    /// </summary>
    public object VerifyPin(JsonElement data)
    {
        if (!File.Exists(_vaultPath)) return new { success = false, message = "No vault found." };
        if (!TryReadValidatedPin(data, "pin", out var pin, out var pinError))
        {
            return new { success = false, message = pinError };
        }

        var retryAfterMs = GetRetryAfterMs();
        if (retryAfterMs > 0)
        {
            return CreateRetryResponse(retryAfterMs);
        }
        
        if (!TryReadVault(out var vaultData, out var vaultError))
        {
            return new { success = false, message = vaultError };
        }
        
        // A wrong PIN and a decrypted key that cannot open the database both count as one failed
        // attempt.
        if (!TryDecryptKey(vaultData.EncryptedMasterKeyByPin, pin, vaultData.Salt, out var masterKey)
            || !TryActivateMasterKey(masterKey))
        {
            // For example, the third consecutive failure returns a 2 second wait and the fourth a
            // 5 second wait, as set in RegisterFailedPinAttempt.
            return RegisterFailedPinAttempt();
        }

        ResetFailedPinAttempts();
        return new { success = true };
    }
    
    /// <summary>
    /// Dashes are stripped and the text is trimmed and lowercased. As a result, both the dashed
    /// display form from SetupVault and the plain 32-character hex form match the raw password used
    /// at setup.
    /// </summary>
    public object UnlockWithRecoveryKey(JsonElement data)
    {
        if (!File.Exists(_vaultPath)) return new { success = false, message = "No vault found." };
        if (!data.TryGetProperty("recoveryKey", out var p)) return new { success = false, message = "Recovery key is required." };
        
        // A JSON null, or a value of only dashes and spaces, ends up empty and is rejected on the
        // next line.
        var recoveryKey = p.GetString()?.Replace("-", "").Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(recoveryKey)) return new { success = false, message = "Recovery key is required." };
        
        if (!TryReadVault(out var vaultData, out var vaultError))
        {
            return new { success = false, message = vaultError };
        }
        
        if (!TryDecryptKey(vaultData.EncryptedMasterKeyByRecovery, recoveryKey, vaultData.RecoverySalt, out var masterKey)
            || !TryActivateMasterKey(masterKey))
        {
            return new { success = false, message = "Invalid Recovery Key." };
        }
        // A successful recovery unlock also lifts any PIN lockout; the PIN itself stays as it was
        // until ChangePin or ResetPin replaces it.
        ResetFailedPinAttempts();
        return new { success = true };
    }

    /// <summary>
    /// Requires the personal profile to be unlocked and the PIN to be entered again. It decrypts
    /// the PIN copy from the vault and compares it with the session key in constant time, which
    /// confirms the PIN matches the key in use.
    /// </summary>
    public object ExportRawDbKey(JsonElement data)
    {
        if (!_session.IsPersonalUnlocked)
        {
            return new { success = false, message = "DB is locked." };
        }
             
        if (!TryReadValidatedPin(data, "pin", out var pin, out var pinError))
        {
            return new { success = false, message = pinError };
        }

        var retryAfterMs = GetRetryAfterMs();
        if (retryAfterMs > 0)
        {
            return CreateRetryResponse(retryAfterMs);
        }
             
        if (!TryReadVault(out var vault, out var vaultError))
        {
            return new { success = false, message = vaultError };
        }

        var verifyKey = Convert.FromBase64String(_session.PersonalMasterKey);
        // A mismatch counts as a failed attempt, with this message placed before any lockout
        // notice.
        if (!TryDecryptKey(vault.EncryptedMasterKeyByPin, pin, vault.Salt, out var decryptedKey)
            || !CryptographicOperations.FixedTimeEquals(verifyKey, decryptedKey))
             return RegisterFailedPinAttempt("PIN verification failed.");

        ResetFailedPinAttempts();
        // Returns the base64 master key exactly as the session holds it.
        return new { success = true, data = _session.PersonalMasterKey };
    }

    /// <summary>
    /// Needs only some profile to be unlocked, so it also answers while the demo workspace is
    /// active; inspectedAt uses the round-trip O format.
    /// </summary>
    public object ExportDatabaseInfo()
    {
        if (!_session.IsUnlocked)
        {
            return new { success = false, message = "Database must be unlocked to export backup info." };
        }

        return new
        {
            success = true,
            data = new
            {
                profileName = _session.ActiveProfileName,
                isDemoProfileActive = _session.IsDemoProfileActive,
                demoSeedProfile = DemoDatabaseSeeder.SeedVersion,
                activeDatabasePath = _session.ActiveDatabasePath,
                personalDatabasePath = _session.PersonalDatabasePath,
                demoDatabasePath = _session.DemoDatabasePath,
                vaultPath = _appPaths.VaultFilePath,
                activeDatabaseExists = File.Exists(_session.ActiveDatabasePath),
                vaultExists = File.Exists(_appPaths.VaultFilePath),
                inspectedAt = _clock.UtcNow.UtcDateTime.ToString("O")
            }
        };
    }

    /// <summary>
    /// Requires the personal profile to be unlocked and both files to exist, then writes a zip with
    /// a manifest, the database and the vault into the backup directory. The vault holds only
    /// wrapped keys, so the package opens only with the PIN or recovery key that was current when
    /// it was made.
    /// </summary>
    public object CreateBackup()
    {
        if (!_session.IsPersonalUnlocked)
        {
            return new { success = false, message = "Personal database must be unlocked to create a backup." };
        }

        if (!File.Exists(_session.PersonalDatabasePath))
        {
            return new { success = false, message = "Personal database file was not found." };
        }

        if (!File.Exists(_appPaths.VaultFilePath))
        {
            return new { success = false, message = "Vault file was not found." };
        }

        try
        {
            _appPaths.EnsureWritableDirectoriesExist();
            Directory.CreateDirectory(_appPaths.BackupDirectory);
            // Clearing pooled SQLite connections closes their file handles before the database
            // file is hashed and copied.
            SqliteConnection.ClearAllPools();

            var createdAt = _clock.UtcNow.UtcDateTime;
            // Names have one-second resolution; a second backup within the same second gets a
            // 32-character GUID suffix instead of reusing the name.
            var stamp = createdAt.ToString("yyyyMMdd-HHmmss");
            var packagePath = Path.Combine(_appPaths.BackupDirectory, $"telreza-backup-{stamp}.bhbackup.zip");
            if (File.Exists(packagePath))
            {
                packagePath = Path.Combine(_appPaths.BackupDirectory, $"telreza-backup-{stamp}-{Guid.NewGuid():N}.bhbackup.zip");
            }

            // Hashes and sizes are taken from the live files before zipping and stored in the
            // manifest, so RestoreBackup can detect altered entries.
            var dbSha256 = ComputeSha256(_session.PersonalDatabasePath);
            var vaultSha256 = ComputeSha256(_appPaths.VaultFilePath);

            var manifest = new
            {
                format = BackupFormat,
                version = BackupFormatVersion,
                product = AppMetadata.ProductName,
                appVersion = AppMetadata.DisplayVersion,
                createdAt = createdAt.ToString("O"),
                files = new
                {
                    database = new { path = BackupDatabaseEntryName, sha256 = dbSha256, size = new FileInfo(_session.PersonalDatabasePath).Length },
                    vault = new { path = BackupVaultEntryName, sha256 = vaultSha256, size = new FileInfo(_appPaths.VaultFilePath).Length }
                }
            };

            // ZipFile.Open in Create mode opens the file with FileMode.CreateNew, which is why the
            // name must be new.
            using (var archive = ZipFile.Open(packagePath, ZipArchiveMode.Create))
            {
                // Entry names match the constants that ExtractAndValidateBackup looks up, with the
                // manifest written first.
                var manifestEntry = archive.CreateEntry(BackupManifestEntryName, CompressionLevel.Optimal);
                using (var stream = manifestEntry.Open())
                {
                    JsonSerializer.Serialize(stream, manifest);
                }

                archive.CreateEntryFromFile(_session.PersonalDatabasePath, BackupDatabaseEntryName, CompressionLevel.Optimal);
                archive.CreateEntryFromFile(_appPaths.VaultFilePath, BackupVaultEntryName, CompressionLevel.Optimal);
            }

            return new
            {
                success = true,
                data = new
                {
                    backupPath = packagePath,
                    backupDirectory = _appPaths.BackupDirectory,
                    personalDatabasePath = _session.PersonalDatabasePath,
                    vaultPath = _appPaths.VaultFilePath,
                    createdAt = createdAt.ToString("O"),
                    dbSha256,
                    vaultSha256
                }
            };
        }
        catch (Exception ex)
        {
            return new { success = false, message = "Failed to create backup. " + ex.Message };
        }
    }

    /// <summary>
    /// Replaces the personal database and vault with the contents of a package. The package is
    /// extracted and checked in a staging folder before any live file is touched. Only then are the
    /// current files copied to a rollback folder, deleted, and replaced by moving the staged ones
    /// in.
    /// </summary>
    public object RestoreBackup(JsonElement data)
    {
        if (!data.TryGetProperty("packagePath", out var pathProp))
        {
            return new { success = false, message = "Backup package path is required." };
        }

        var packagePath = pathProp.GetString()?.Trim();
        if (string.IsNullOrWhiteSpace(packagePath))
        {
            return new { success = false, message = "Backup package path is required." };
        }

        // The confirmation is trimmed and upper-cased, so " restore " is accepted, while a missing
        // or null value is not.
        if (!data.TryGetProperty("confirmation", out var confirmationProp)
            || !string.Equals(confirmationProp.GetString()?.Trim().ToUpperInvariant(), RestoreBackupConfirmationPhrase, StringComparison.Ordinal))
        {
            return new { success = false, message = $"Type {RestoreBackupConfirmationPhrase} to confirm the restore." };
        }

        if (!File.Exists(packagePath))
        {
            return new { success = false, message = "Backup package was not found." };
        }

        // GUID-named folders under DataRoot keep separate restore attempts apart; the staged file
        // names are internal and do not have to match the live names.
        var stagingDirectory = Path.Combine(_appPaths.DataRoot, "restore-staging", Guid.NewGuid().ToString("N"));
        var rollbackDirectory = Path.Combine(_appPaths.DataRoot, "restore-rollback", Guid.NewGuid().ToString("N"));
        var stagedDatabasePath = Path.Combine(stagingDirectory, "personal_finance.db");
        var stagedVaultPath = Path.Combine(stagingDirectory, "vault.json");
        var rollbackDatabasePath = Path.Combine(rollbackDirectory, "personal_finance.db");
        var rollbackVaultPath = Path.Combine(rollbackDirectory, "vault.json");
        var keepRollback = false;

        try
        {
            Directory.CreateDirectory(stagingDirectory);
            // Throws on a missing manifest, a wrong format or version, missing or empty entries,
            // or a checksum mismatch. The outer catch turns that into a failure message while the
            // live data is still untouched.
            ExtractAndValidateBackup(packagePath, stagedDatabasePath, stagedVaultPath);

            // After the session returns to the locked personal profile, clearing pools releases
            // pooled handles on the live database so it can be deleted. The restored vault may use
            // a different PIN, so the counter restarts.
            _session.ReturnToPersonalLocked();
            ResetFailedPinAttempts();
            SqliteConnection.ClearAllPools();

            _appPaths.EnsureWritableDirectoriesExist();
            Directory.CreateDirectory(rollbackDirectory);

            // Missing live files are not an error; the rollback folder then simply lacks that
            // file, and RestoreRollbackArtifacts leaves it absent.
            if (File.Exists(_session.PersonalDatabasePath))
            {
                File.Copy(_session.PersonalDatabasePath, rollbackDatabasePath, overwrite: true);
            }

            if (File.Exists(_appPaths.VaultFilePath))
            {
                File.Copy(_appPaths.VaultFilePath, rollbackVaultPath, overwrite: true);
            }

            try
            {
                // The -wal and -shm side files are removed together with the old database, so they
                // are not paired with the restored one.
                DeleteDatabaseArtifacts(_session.PersonalDatabasePath);
                DeleteIfExists(_appPaths.VaultFilePath);
                File.Move(stagedDatabasePath, _session.PersonalDatabasePath, overwrite: true);
                File.Move(stagedVaultPath, _appPaths.VaultFilePath, overwrite: true);
            }
            catch
            {
                // keepRollback stays true only if RestoreRollbackArtifacts itself throws, and the
                // finally block then keeps the rollback folder. After a successful put-back, the
                // original exception is rethrown to the outer catch.
                keepRollback = true;
                RestoreRollbackArtifacts(rollbackDatabasePath, rollbackVaultPath);
                keepRollback = false;
                throw;
            }

            // Nothing here unlocks the session after the swap; the caller must unlock again with
            // the restored vault's PIN or recovery key.
            return new
            {
                success = true,
                data = new
                {
                    restoredAt = _clock.UtcNow.UtcDateTime.ToString("O"),
                    restoredFrom = packagePath,
                    personalDatabasePath = _session.PersonalDatabasePath,
                    vaultPath = _appPaths.VaultFilePath
                }
            };
        }
        catch (Exception ex)
        {
            return new { success = false, message = "Failed to restore backup. " + ex.Message };
        }
        finally
        {
            // Staging and rollback copies are removed on every path, success included, unless
            // putting the rollback copies back failed: then they are the only copy of the previous
            // data and stay in restore-rollback.
            DeleteDirectoryIfExists(stagingDirectory);
            if (!keepRollback)
            {
                DeleteDirectoryIfExists(rollbackDirectory);
            }
        }
    }

    public object Lock()
    {
        _session.Lock();
        return new { success = true };
    }

    /// <summary>
    /// freshStart is whatever SwitchToDemoAsync reports, and the session state is read after the
    /// switch completes.
    /// </summary>
    public async Task<object> OpenDemoWorkspaceAsync()
    {
        var freshStart = await _session.SwitchToDemoAsync();
        return new
        {
            success = true,
            session = _session.GetSessionState(),
            freshStart
        };
    }

    /// <summary>
    /// Demo artifacts are reset before the switch; an exception from either step becomes a failure
    /// message instead of propagating.
    /// </summary>
    public async Task<object> ResetDemoWorkspaceAsync()
    {
        try
        {
            _session.ResetDemoArtifacts();
            var freshStart = await _session.SwitchToDemoAsync();
            return new
            {
                success = true,
                session = _session.GetSessionState(),
                freshStart
            };
        }
        catch (Exception ex)
        {
            return new { success = false, message = "Failed to reset the demo database. " + ex.Message };
        }
    }

    /// <summary>
    /// Blocks the calling thread until the async switch finishes, for callers that cannot await.
    /// </summary>
    public object OpenDemoWorkspace()
    {
        return OpenDemoWorkspaceAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Returns the session state after the switch, so the caller sees the resulting profile and
    /// lock status.
    /// </summary>
    public object ReturnToPersonalWorkspace()
    {
        _session.ReturnToPersonalLocked();
        return new { success = true, data = _session.GetSessionState() };
    }
    
    /// <summary>
    /// Needs the unlocked personal session, valid old and new PINs, and no pending lockout. The old
    /// PIN must decrypt the stored copy to the same key the session holds.
    /// </summary>
    public object ChangePin(JsonElement data)
    {
        if (!_session.IsPersonalUnlocked) return new { success = false, message = "Database must be unlocked to change PIN." };
        
        if (!TryReadValidatedPin(data, "oldPin", out var oldPin, out var oldPinError))
        {
            return new { success = false, message = oldPinError };
        }

        if (!TryReadValidatedPin(data, "newPin", out var newPin, out var newPinError))
        {
            return new { success = false, message = newPinError };
        }

        var retryAfterMs = GetRetryAfterMs();
        if (retryAfterMs > 0)
        {
            return CreateRetryResponse(retryAfterMs);
        }
             
        if (!TryReadVault(out var vaultData, out var vaultError))
        {
            return new { success = false, message = vaultError };
        }

        var masterKey = Convert.FromBase64String(_session.PersonalMasterKey);
        
        // Decrypt using old pin to verify
        if (!TryDecryptKey(vaultData.EncryptedMasterKeyByPin, oldPin, vaultData.Salt, out var decryptedFromOld)
            || !CryptographicOperations.FixedTimeEquals(masterKey, decryptedFromOld))
             return RegisterFailedPinAttempt("Invalid old PIN.");
             
        // Encrypt using new pin
        var newSalt = new byte[16];
        RandomNumberGenerator.Fill(newSalt);
        var encryptedByNewPin = EncryptKey(masterKey, newPin, newSalt);
        
        vaultData.PinPolicyVersion = CurrentPinPolicyVersion;
        vaultData.Salt = Convert.ToBase64String(newSalt);
        vaultData.EncryptedMasterKeyByPin = Convert.ToBase64String(encryptedByNewPin);
        
        // File.WriteAllText replaces the whole vault file in one call.
        File.WriteAllText(_vaultPath, JsonSerializer.Serialize(vaultData));
        ResetFailedPinAttempts();
        return new { success = true };
    }
    
    /// <summary>
    /// Unlike ChangePin, no old PIN and no lockout check are involved. The only requirement is an
    /// unlocked personal session that already holds the master key, for instance after
    /// UnlockWithRecoveryKey.
    /// </summary>
    public object ResetPin(JsonElement data)
    {
        if (!_session.IsPersonalUnlocked) return new { success = false, message = "Database must be unlocked to reset PIN." };
        if (!TryReadValidatedPin(data, "newPin", out var newPin, out var newPinError))
        {
            return new { success = false, message = newPinError };
        }
             
        if (!TryReadVault(out var vaultData, out var vaultError))
        {
            return new { success = false, message = vaultError };
        }

        var masterKey = Convert.FromBase64String(_session.PersonalMasterKey);
        
        // Encrypt using new pin
        var newSalt = new byte[16];
        RandomNumberGenerator.Fill(newSalt);
        var encryptedByNewPin = EncryptKey(masterKey, newPin, newSalt);
        
        vaultData.PinPolicyVersion = CurrentPinPolicyVersion;
        vaultData.Salt = Convert.ToBase64String(newSalt);
        vaultData.EncryptedMasterKeyByPin = Convert.ToBase64String(encryptedByNewPin);
        
        File.WriteAllText(_vaultPath, JsonSerializer.Serialize(vaultData));
        return new { success = true };
    }

    /// <summary>
    /// Once the vault file is deleted, HasPinSetup reports false and SetupVault can create a new
    /// vault with a new master key.
    /// </summary>
    public object ResetDatabase(JsonElement data)
    {
        if (!_session.IsPersonalUnlocked)
        {
            return new { success = false, message = "Database must be unlocked to reset it." };
        }

        if (!data.TryGetProperty("confirmation", out var confirmationProp)
            || !string.Equals(confirmationProp.GetString()?.Trim().ToUpperInvariant(), ResetDatabaseConfirmationPhrase, StringComparison.Ordinal))
        {
            return new { success = false, message = $"Type {ResetDatabaseConfirmationPhrase} to confirm the reset." };
        }

        try
        {
            _session.ResetPersonalArtifacts();
            ResetFailedPinAttempts();
            // Pools are cleared after the session resets its personal artifacts. The vault is
            // deleted last, and directories are recreated for the next setup.
            SqliteConnection.ClearAllPools();

            DeleteIfExists(_appPaths.VaultFilePath);
            _appPaths.EnsureWritableDirectoriesExist();
            return new { success = true };
        }
        catch (Exception ex)
        {
            return new { success = false, message = "Failed to reset the encrypted database. " + ex.Message };
        }
    }
    
    /// <summary>
    /// Whitespace-only text is rejected, and any exception from the TextCopy clipboard call is
    /// returned as its message.
    /// </summary>
    public object CopyToClipboard(JsonElement data)
    {
        if (!data.TryGetProperty("text", out var p)) return new { success = false, message = "Clipboard text is required." };
        var txt = p.GetString();
        if (string.IsNullOrWhiteSpace(txt)) return new { success = false, message = "Clipboard text is required." };

        try
        {
            ClipboardService.SetText(txt);
            return new { success = true };
        }
        catch (Exception ex)
        {
            return new { success = false, message = ex.Message };
        }
    }

    /// <summary>
    /// The static key and lockout state outlive instances, so tests reset them here between cases.
    /// </summary>
    internal static void ResetRuntimeStateForTesting()
    {
        AppDbContext.MasterKey = null;
        lock (PinAttemptSync)
        {
            _failedPinAttempts = 0;
            _pinRetryAllowedAtUtc = DateTimeOffset.MinValue;
        }
    }

    // --- Helpers ---
    
    private static bool ValidatePin(string pin, out string error)
    {
        // Null, empty and whitespace-only input is reported as missing before the digit pattern is
        // tried; "12345" and "1234567" both fail the pattern.
        if (string.IsNullOrWhiteSpace(pin))
        {
            error = "PIN is required.";
            return false;
        }

        if (!PinPattern.IsMatch(pin))
        {
            error = $"PIN must be exactly {RequiredPinLength} digits.";
            return false;
        }

        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Rounds up, so a deadline 1500.4 ms away reports 1501, and any positive remainder never shows
    /// as 0.
    /// </summary>
    private long GetRetryAfterMs()
    {
        lock (PinAttemptSync)
        {
            var remaining = _pinRetryAllowedAtUtc - _clock.UtcNow;
            if (remaining <= TimeSpan.Zero)
            {
                return 0;
            }

            return (long)Math.Ceiling(remaining.TotalMilliseconds);
        }
    }

    private void ResetFailedPinAttempts()
    {
        lock (PinAttemptSync)
        {
            _failedPinAttempts = 0;
            _pinRetryAllowedAtUtc = DateTimeOffset.MinValue;
        }
    }

    /// <summary>
    /// The delay depends only on the count after incrementing: attempts 1 and 2 wait 0, attempt 3
    /// waits 2 s, attempt 4 waits 5 s, attempt 5 waits 15 s, and attempt 6 or later waits 30 s
    /// each. A zero delay also clears any earlier deadline.
    /// </summary>
    private object RegisterFailedPinAttempt(string errorMessage = "Invalid PIN.")
    {
        long retryAfterMs;

        lock (PinAttemptSync)
        {
            _failedPinAttempts++;

            var delay = _failedPinAttempts switch
            {
                < 3 => TimeSpan.Zero,
                3 => TimeSpan.FromSeconds(2),
                4 => TimeSpan.FromSeconds(5),
                5 => TimeSpan.FromSeconds(15),
                _ => TimeSpan.FromSeconds(30)
            };

            _pinRetryAllowedAtUtc = delay > TimeSpan.Zero
                ? _clock.UtcNow.Add(delay)
                : DateTimeOffset.MinValue;

            retryAfterMs = delay > TimeSpan.Zero
                ? (long)Math.Ceiling(delay.TotalMilliseconds)
                : 0;
        }

        // retryAfterMs is computed under the lock, but the response object is built after the lock
        // is released.
        if (retryAfterMs > 0)
        {
            return CreateRetryResponse(retryAfterMs, errorMessage);
        }

        return new { success = false, message = errorMessage };
    }

    /// <summary>
    /// Seconds in the message round up with a floor of 1: 2000 ms gives 2, 1501 ms gives 2, and 300
    /// ms gives 1.
    /// </summary>
    private static object CreateRetryResponse(long retryAfterMs, string? prefix = null)
    {
        var retrySeconds = Math.Max(1, (int)Math.Ceiling(retryAfterMs / 1000d));
        var message = string.IsNullOrWhiteSpace(prefix)
            ? $"Too many failed attempts. Try again in {retrySeconds} seconds."
            : $"{prefix} Too many failed attempts. Try again in {retrySeconds} seconds.";

        return new
        {
            success = false,
            message,
            retryAfterMs
        };
    }

    /// <summary>
    /// A missing property yields "PIN is required."; a present JSON null reaches ValidatePin, which
    /// reports the same message.
    /// </summary>
    private bool TryReadValidatedPin(JsonElement data, string propertyName, out string pin, out string error)
    {
        if (!data.TryGetProperty(propertyName, out var pinProp))
        {
            pin = null!;
            error = "PIN is required.";
            return false;
        }

        pin = pinProp.GetString()!;
        return ValidatePin(pin, out error);
    }

    /// <summary>
    /// Used by restore and reset, so files that are already absent are not an error.
    /// </summary>
    private static void DeleteIfExists(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Also removes SQLite's write-ahead log and shared-memory side files, which are named after
    /// the database path.
    /// </summary>
    private static void DeleteDatabaseArtifacts(string databasePath)
    {
        DeleteIfExists(databasePath);
        DeleteIfExists(databasePath + "-wal");
        DeleteIfExists(databasePath + "-shm");
    }

    /// <summary>
    /// Clears whatever the partial swap left in place, then copies back only the files that existed
    /// before the restore began.
    /// </summary>
    private void RestoreRollbackArtifacts(string rollbackDatabasePath, string rollbackVaultPath)
    {
        DeleteDatabaseArtifacts(_session.PersonalDatabasePath);
        DeleteIfExists(_appPaths.VaultFilePath);

        if (File.Exists(rollbackDatabasePath))
        {
            File.Copy(rollbackDatabasePath, _session.PersonalDatabasePath, overwrite: true);
        }

        if (File.Exists(rollbackVaultPath))
        {
            File.Copy(rollbackVaultPath, _appPaths.VaultFilePath, overwrite: true);
        }
    }

    private static void DeleteDirectoryIfExists(string path)
    {
        if (Directory.Exists(path))
        {
            Directory.Delete(path, recursive: true);
        }
    }

    /// <summary>
    /// Returns lowercase hex, matching what CreateBackup writes into the manifest; the restore
    /// comparison ignores case in any event.
    /// </summary>
    private static string ComputeSha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Opens the package read-only and checks the manifest format and version before extracting
    /// anything. The two entries are then written to the staging paths and checked for size and
    /// checksum.
    /// </summary>
    private static void ExtractAndValidateBackup(string packagePath, string stagedDatabasePath, string stagedVaultPath)
    {
        using var archive = ZipFile.OpenRead(packagePath);
        var manifestEntry = archive.GetEntry(BackupManifestEntryName) ?? throw new InvalidOperationException("Backup manifest is missing.");
        using var manifestStream = manifestEntry.Open();
        using var manifestJson = JsonDocument.Parse(manifestStream);
        var root = manifestJson.RootElement;

        if (!root.TryGetProperty("format", out var formatProp)
            || !string.Equals(formatProp.GetString(), BackupFormat, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Backup format is not recognized.");
        }

        // GetInt32 throws if version is not an integer, and that exception also ends the restore
        // as a failure.
        if (!root.TryGetProperty("version", out var versionProp) || versionProp.GetInt32() != BackupFormatVersion)
        {
            throw new InvalidOperationException("Backup version is not supported.");
        }

        var dbEntry = archive.GetEntry(BackupDatabaseEntryName) ?? throw new InvalidOperationException("Backup database file is missing.");
        var vaultEntry = archive.GetEntry(BackupVaultEntryName) ?? throw new InvalidOperationException("Backup vault file is missing.");

        dbEntry.ExtractToFile(stagedDatabasePath, overwrite: true);
        vaultEntry.ExtractToFile(stagedVaultPath, overwrite: true);

        // Zero-length files are rejected even when the manifest carries no checksum.
        if (new FileInfo(stagedDatabasePath).Length == 0 || new FileInfo(stagedVaultPath).Length == 0)
        {
            throw new InvalidOperationException("Backup contains empty data files.");
        }

        // Checksums are optional: an absent or blank sha256 skips the comparison, while a present
        // one must match the staged file.
        if (TryReadManifestSha(root, "database", out var expectedDbSha)
            && !string.Equals(expectedDbSha, ComputeSha256(stagedDatabasePath), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Backup database checksum does not match the manifest.");
        }

        if (TryReadManifestSha(root, "vault", out var expectedVaultSha)
            && !string.Equals(expectedVaultSha, ComputeSha256(stagedVaultPath), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Backup vault checksum does not match the manifest.");
        }
    }

    /// <summary>
    /// Walks files, then the named entry, then sha256; a missing level at any point, or a blank
    /// string, returns false.
    /// </summary>
    private static bool TryReadManifestSha(JsonElement root, string fileName, out string? sha256)
    {
        sha256 = null;
        if (!root.TryGetProperty("files", out var filesProp))
        {
            return false;
        }

        if (!filesProp.TryGetProperty(fileName, out var fileEntry))
        {
            return false;
        }

        if (!fileEntry.TryGetProperty("sha256", out var shaProp))
        {
            return false;
        }

        sha256 = shaProp.GetString();
        return !string.IsNullOrWhiteSpace(sha256);
    }

    /// <summary>
    /// A JSON literal null deserializes to null and is caught by the check below, while an
    /// unreadable file or malformed JSON lands in the catch.
    /// </summary>
    private bool TryReadVault(out VaultData vault, out string error)
    {
        try
        {
            var json = File.ReadAllText(_vaultPath);
            vault = JsonSerializer.Deserialize<VaultData>(json)!;
            if (vault is null)
            {
                error = "Vault corrupted.";
                return false;
            }

            error = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            vault = null!;
            error = "Vault corrupted. " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Hands the key to the session first, then proves it by reading sqlite_master and checking
    /// schema compatibility. A decryption that happened to yield 32 wrong bytes fails here, and the
    /// session is locked again.
    /// </summary>
    private bool TryActivateMasterKey(byte[] masterKey)
    {
        _session.ActivatePersonal(Convert.ToBase64String(masterKey));

        try
        {
            using var db = _session.CreateDbContext();
            db.Database.OpenConnection();
            using var cmd = db.Database.GetDbConnection().CreateCommand();
            cmd.CommandText = "SELECT count(*) FROM sqlite_master;";
            cmd.ExecuteScalar();
            DatabaseSchemaMigrator.EnsureCompatible(db);
            return true;
        }
        catch
        {
            _session.Lock();
            return false;
        }
    }

    /// <summary>
    /// A wrong password usually breaks the AES padding and throws. The length check rejects any
    /// output that is not 32 bytes, and callers still verify the key by opening the database or
    /// comparing it with the session key.
    /// </summary>
    private bool TryDecryptKey(string encryptedKeyBase64, string password, string saltBase64, out byte[] masterKey)
    {
        try
        {
            var salt = Convert.FromBase64String(saltBase64);
            var encryptedKey = Convert.FromBase64String(encryptedKeyBase64);
            masterKey = DecryptKey(encryptedKey, password, salt);
            return masterKey.Length == MasterKeyBytesLength;
        }
        catch
        {
            masterKey = null!;
            return false;
        }
    }
    
    /// <summary>
    /// PBKDF2 with SHA-256 and 100000 iterations produces 32 bytes, making the AES key 256 bits.
    /// Changing any parameter would stop existing vaults from decrypting.
    /// </summary>
    private byte[] DeriveKey(string password, byte[] salt)
    {
        return Rfc2898DeriveBytes.Pbkdf2(
            password,
            salt,
            100000,
            HashAlgorithmName.SHA256,
            MasterKeyBytesLength);
    }
    
    /// <summary>
    /// Output is the 16-byte random IV followed by the ciphertext. With the default CBC mode and
    /// PKCS7 padding, a 32-byte key encrypts to 48 bytes, so 64 bytes in all, or 88 base64
    /// characters.
    /// </summary>
    private byte[] EncryptKey(byte[] masterKey, string password, byte[] salt)
    {
        var derivedKey = DeriveKey(password, salt);
        using var aes = Aes.Create();
        aes.Key = derivedKey;
        aes.GenerateIV();
        
        using var ms = new MemoryStream();
        ms.Write(aes.IV, 0, aes.IV.Length);
        using var crypto = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write);
        crypto.Write(masterKey, 0, masterKey.Length);
        crypto.FlushFinalBlock();
        return ms.ToArray();
    }
    
    /// <summary>
    /// Reads the IV from the first BlockSize/8 bytes, which is 16 for AES, and decrypts the rest.
    /// Input shorter than the IV throws, and TryDecryptKey treats that as a failure.
    /// </summary>
    private byte[] DecryptKey(byte[] cipherText, string password, byte[] salt)
    {
        var derivedKey = DeriveKey(password, salt);
        using var aes = Aes.Create();
        aes.Key = derivedKey;
        
        byte[] iv = new byte[aes.BlockSize / 8];
        Array.Copy(cipherText, 0, iv, 0, iv.Length);
        aes.IV = iv;
        
        using var ms = new MemoryStream();
        using var crypto = new CryptoStream(new MemoryStream(cipherText, iv.Length, cipherText.Length - iv.Length), aes.CreateDecryptor(), CryptoStreamMode.Read);
        crypto.CopyTo(ms);
        return ms.ToArray();
    }
}

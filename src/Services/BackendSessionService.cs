/*
 * Tracks which of two SQLite database files the app uses: a personal one opened with a master key,
 * or a demo one opened without a key. It hands out AppDbContext instances bound to that choice.
 * Every read or change of the active profile and the stored key happens under _sync, and the
 * private helpers ending in Unsafe are only called while it is held. Each switch also updates the
 * static AppDbContext.MasterKey and clears the SQLite connection pools. The reset methods clear
 * the pools before deleting a database file and its side files.
 */
using System;
using System.Threading.Tasks;
using Backend.Data;

namespace Backend.Services;

public sealed class BackendSessionService
{
    private const string DemoDatabaseFileName = "pfm_demo.db";

    private readonly IAppPathProvider _appPaths;
    private DatabaseProfile _activeProfile;
    /// <summary>
    /// Holds a value only while the personal profile is unlocked; it is set to null on every switch
    /// to demo and on every return to the locked personal state.
    /// </summary>
    private string? _personalMasterKey;
    private readonly object _sync = new();

    public BackendSessionService(IAppPathProvider? appPaths = null)
    {
        _appPaths = appPaths ?? AppPaths.Default;
        _appPaths.EnsureWritableDirectoriesExist();
        // Starts each new session locked by clearing the static key on AppDbContext.
        AppDbContext.MasterKey = null;
    }

    public DatabaseProfile ActiveProfile
    {
        get
        {
            lock (_sync)
            {
                return _activeProfile;
            }
        }
    }

    public string ActiveProfileName => ToProfileName(ActiveProfile);

    public string ActiveDatabasePath
    {
        get
        {
            lock (_sync)
            {
                return GetDatabasePath(_activeProfile);
            }
        }
    }

    public string PersonalDatabasePath => _appPaths.DatabaseFilePath;

    public string DemoDatabasePath => System.IO.Path.Combine(_appPaths.DatabaseDirectory, DemoDatabaseFileName);

    public string? PersonalMasterKey
    {
        get
        {
            lock (_sync)
            {
                return _personalMasterKey;
            }
        }
    }

    public bool IsPersonalUnlocked => !string.IsNullOrEmpty(PersonalMasterKey);
    public bool IsDemoProfileActive => ActiveProfile == DatabaseProfile.Demo;
    /// <summary>
    /// The demo profile counts as unlocked without a key, while personal needs a non-empty key.
    /// </summary>
    public bool IsUnlocked => IsDemoProfileActive || IsPersonalUnlocked;

    public AppDbContext CreateDbContext()
    {
        lock (_sync)
        {
            // The key comes from GetActiveMasterKeyUnsafe, so after ActivatePersonal("k") the
            // context opens the personal file with "k", while under demo it opens the demo file
            // with a null key.
            return new AppDbContext(GetDatabasePath(_activeProfile), GetActiveMasterKeyUnsafe());
        }
    }

    public void ActivatePersonal(string masterKey)
    {
        if (string.IsNullOrWhiteSpace(masterKey))
        {
            throw new ArgumentException("Personal database key is required.", nameof(masterKey));
        }

        lock (_sync)
        {
            // The profile is switched before the key is stored, so the pools are already cleared
            // when later connections use the new key.
            SwitchProfileUnsafe(DatabaseProfile.Personal);
            _personalMasterKey = masterKey;
            AppDbContext.MasterKey = masterKey;
        }
    }

    public async Task<bool> SwitchToDemoAsync()
    {
        lock (_sync)
        {
            _personalMasterKey = null;
            SwitchProfileUnsafe(DatabaseProfile.Demo);
            AppDbContext.MasterKey = null;
        }

        // Seeding runs outside the lock because it is awaited. Its context names the demo file
        // itself, so a switch to personal meanwhile cannot send the seed into the personal file.
        using var db = new AppDbContext(DemoDatabasePath, null);
        return await DemoDatabaseSeeder.EnsureSeededAsync(db);
    }

    public void SwitchToDemo() =>
        SwitchToDemoAsync().GetAwaiter().GetResult();

    public void ReturnToPersonalLocked()
    {
        lock (_sync)
        {
            _personalMasterKey = null;
            SwitchProfileUnsafe(DatabaseProfile.Personal);
            AppDbContext.MasterKey = null;
        }
    }

    public void Lock() => ReturnToPersonalLocked();

    public object GetSessionState() => new
    {
        activeProfile = ActiveProfileName,
        isDemo = IsDemoProfileActive,
        demoDataVersion = DemoDatabaseSeeder.SeedVersion,
        activeDatabasePath = ActiveDatabasePath,
        personalDatabasePath = PersonalDatabasePath,
        demoDatabasePath = DemoDatabasePath,
    };

    public void ResetPersonalArtifacts()
    {
        ReturnToPersonalLocked();
        // Locking first clears the pools, so no pooled connection from the personal session is
        // kept before its files are deleted.
        DeleteDatabaseArtifacts(PersonalDatabasePath);
    }

    public void ResetDemoArtifacts()
    {
        lock (_sync)
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            DeleteDatabaseArtifacts(DemoDatabasePath);
        }
    }

    public void ClearForTesting() => ReturnToPersonalLocked();

    public static string ToProfileName(DatabaseProfile profile) =>
        profile == DatabaseProfile.Demo ? "demo" : "personal";

    private string GetDatabasePath(DatabaseProfile profile) =>
        profile == DatabaseProfile.Demo ? DemoDatabasePath : PersonalDatabasePath;

    private string? GetActiveMasterKeyUnsafe() =>
        _activeProfile == DatabaseProfile.Personal ? _personalMasterKey : null;

    private void SwitchProfileUnsafe(DatabaseProfile profile)
    {
        // Pools are cleared even when the profile does not change, for example when
        // ActivatePersonal runs while personal is already active with a different key.
        if (_activeProfile == profile)
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            return;
        }

        _activeProfile = profile;
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
    }

    /// <summary>
    /// Removes the database together with the -wal and -shm files that SQLite keeps beside it in
    /// write-ahead logging mode; missing files are skipped.
    /// </summary>
    private static void DeleteDatabaseArtifacts(string databasePath)
    {
        DeleteIfExists(databasePath);
        DeleteIfExists(databasePath + "-wal");
        DeleteIfExists(databasePath + "-shm");
    }

    private static void DeleteIfExists(string path)
    {
        if (System.IO.File.Exists(path))
        {
            System.IO.File.Delete(path);
        }
    }
}

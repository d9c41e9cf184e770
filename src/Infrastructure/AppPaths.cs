namespace Backend.Infrastructure;

public interface IAppPathProvider
{
    string DataRoot { get; }
    string DatabaseDirectory { get; }
    string DatabaseFilePath { get; }
    string VaultFilePath { get; }
    string BackupDirectory { get; }
    void EnsureWritableDirectoriesExist();
}

/// <summary>
/// Per-user data layout under one root: db/personal_finance.db, vault/vault.json and backups/, the
/// same names a backup package uses for its entries.
/// </summary>
public sealed class AppPaths : IAppPathProvider
{
    public AppPaths(string dataRoot)
    {
        DataRoot = dataRoot;
    }

    public static AppPaths Default { get; } = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        AppMetadata.ProductName));

    /// <summary>
    /// Where the program and its wwwroot pages are installed.
    /// </summary>
    public static string InstallRoot => AppContext.BaseDirectory;

    public string DataRoot { get; }
    public string DatabaseDirectory => Path.Combine(DataRoot, "db");
    public string DatabaseFilePath => Path.Combine(DatabaseDirectory, "personal_finance.db");
    public string VaultFilePath => Path.Combine(DataRoot, "vault", "vault.json");
    public string BackupDirectory => Path.Combine(DataRoot, "backups");

    public void EnsureWritableDirectoriesExist()
    {
        Directory.CreateDirectory(DataRoot);
        Directory.CreateDirectory(DatabaseDirectory);
        Directory.CreateDirectory(Path.GetDirectoryName(VaultFilePath)!);
    }
}

/*
 * Checks the rules underneath the jobs: how unusable messages are answered, PIN format and
 * throttling, encryption of the personal file, the trial clock, feature gating, refusal of
 * activation keys that do not verify, backup checksums and schema migration. Most tests go through
 * TestApp messages. Three also work on files directly: one reads the encrypted header, one edits a
 * backup zip, and one writes an old-shaped demo file before the app opens it. The test clock is
 * moved by hand to step through throttle waits and trial days.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Backend.Data;
using Backend.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Backend.Tests;

/// <summary>
/// The rules and error paths the jobs rest on.
/// </summary>
public class RulesTests
{
    [Fact]
    public void MessagesThatCannotBeHandledAreAnsweredWithAnError()
    {
        using var app = new TestApp();
        // Raw text goes straight to the handler so the non-JSON case can be sent; the reply still
        // carries a result with an error.
        var notJson = JsonDocument.Parse(app.Handler.HandleAsync("not json").GetAwaiter().GetResult()).RootElement;
        Assert.Equal("The message is not valid JSON.", TestApp.Error(notJson.GetProperty("result")));
        // An empty action is refused, and an unknown action is named in the error in both the
        // database and auth groups.
        Assert.Equal("The message has no action.", TestApp.Error(app.Send("")));
        Assert.Equal("Unknown action 'accounts.fly'.", TestApp.Error(app.Send("accounts.fly")));
        Assert.Equal("Unknown action 'auth.fly'.", TestApp.Error(app.Send("auth.fly")));

        // Every database group needs an unlocked session.
        Assert.Equal("Database is locked.", TestApp.Error(app.Send("settings.getAll")));

        // A service throws on a missing required field; the message is answered, not lost.
        app.SetUp();
        var missing = app.Send("accounts.add", new { balance = 5 });
        Assert.False(missing.GetProperty("success").GetBoolean());
        // The reply carries the default KeyNotFoundException message as its error text.
        Assert.Equal(new KeyNotFoundException().Message, TestApp.Error(missing));
    }

    [Fact]
    public void PinFormatWrongPinAndThrottle()
    {
        using var app = new TestApp();
        // The format is checked before any vault lookup, so a missing, short or non-digit PIN each
        // fails on format.
        Assert.Equal("PIN is required.", TestApp.Error(app.Send("auth.setupVault")));
        Assert.Equal("PIN must be exactly 6 digits.", TestApp.Error(app.Send("auth.setupVault", new { pin = "12345" })));
        Assert.Equal("PIN must be exactly 6 digits.", TestApp.Error(app.Send("auth.setupVault", new { pin = "12345a" })));
        // Verifying before setup reports that there is no vault.
        Assert.Equal("No vault found.", TestApp.Error(app.Send("auth.verifyPin", new { pin = TestApp.Pin })));
        app.SetUp();
        app.Ok("auth.lock");

        Assert.Equal("Invalid PIN.", TestApp.Error(app.Send("auth.verifyPin", new { pin = "000000" })));
        Assert.Equal("Invalid PIN.", TestApp.Error(app.Send("auth.verifyPin", new { pin = "000001" })));
        // The third wrong PIN starts a 2000 ms wait, returned as retryAfterMs instead of an error
        // text.
        var third = app.Send("auth.verifyPin", new { pin = "000002" });
        Assert.Equal(2000, third.GetProperty("retryAfterMs").GetInt64());
        Assert.False(app.Data("auth.getAuthState").GetProperty("isUnlocked").GetBoolean());

        // While the wait runs even the right PIN is refused, and a malformed one is not counted.
        Assert.Equal(2000, app.Send("auth.verifyPin", new { pin = TestApp.Pin }).GetProperty("retryAfterMs").GetInt64());
        // The malformed PIN fails on format and does not add to the count of wrong tries.
        Assert.Equal("PIN must be exactly 6 digits.", TestApp.Error(app.Send("auth.verifyPin", new { pin = "1" })));
        // Once the 2 s have passed, a fourth wrong PIN starts a longer 5000 ms wait; after that
        // the right PIN unlocks and the wait reads 0.
        app.Clock.UtcNow = app.Clock.UtcNow.AddSeconds(2);
        Assert.Equal(5000, app.Send("auth.verifyPin", new { pin = "000003" }).GetProperty("retryAfterMs").GetInt64());
        app.Clock.UtcNow = app.Clock.UtcNow.AddSeconds(5);
        app.Ok("auth.verifyPin", new { pin = TestApp.Pin });
        Assert.Equal(0, app.Data("auth.getAuthState").GetProperty("pinRetryAfterMs").GetInt64());
    }

    [Fact]
    public void PersonalFileIsEncryptedAndOpensOnlyWithItsKey()
    {
        using var app = new TestApp();
        app.SetUpWithAccount();
        // The key is exported before locking so the file can be opened directly below.
        var key = app.Data("auth.exportRawDbKey", new { pin = TestApp.Pin }).GetString()!;
        app.Ok("auth.lock");
        // Pooled connections are dropped so the reads below open the file afresh.
        SqliteConnection.ClearAllPools();

        var header = new byte[16];
        using (var file = File.OpenRead(app.Session.PersonalDatabasePath)) file.ReadExactly(header);
        // The encrypted file does not begin with the plain SQLite header.
        Assert.NotEqual("SQLite format 3\0", Encoding.ASCII.GetString(header));

        // Opening with no key or with a wrong 32-byte key fails on the first query with SQLite's
        // file-is-not-a-database error.
        foreach (var wrongKey in new[] { null, Convert.ToBase64String(new byte[32]) })
        {
            using var db = new AppDbContext(app.Session.PersonalDatabasePath, wrongKey);
            var error = Assert.Throws<SqliteException>(() => db.Accounts.Count());
            Assert.Contains("file is not a database", error.Message);
        }

        // Only the exported key opens the file, and it finds the one account.
        using var rightKey = new AppDbContext(app.Session.PersonalDatabasePath, key);
        Assert.Equal(1, rightKey.Accounts.Count());
    }

    [Fact]
    public void TrialExpiresAndTurningTheClockBackGivesNoDays()
    {
        using var app = new TestApp();
        app.SetUp();
        // At 29.5 days in, daysRemaining is 1, so a part day counts as a whole one; a day later
        // the trial has expired and grants no features.
        app.Clock.UtcNow = app.Clock.UtcNow.AddDays(29.5);
        Assert.Equal(1, app.Data("auth.getEntitlementState").GetProperty("daysRemaining").GetInt32());

        app.Clock.UtcNow = app.Clock.UtcNow.AddDays(1);
        var expired = app.Data("auth.getEntitlementState");
        Assert.Equal("expired", expired.GetProperty("status").GetString());
        Assert.Equal(0, expired.GetProperty("features").GetArrayLength());

        // Moving the clock back 20 days does not bring the trial back.
        app.Clock.UtcNow = app.Clock.UtcNow.AddDays(-20);
        Assert.Equal("expired", app.Data("auth.getEntitlementState").GetProperty("status").GetString());
    }

    [Fact]
    public void GatedActionsAreRefusedAfterTheTrialWhateverTheProfile()
    {
        using var app = new TestApp();
        app.SetUp();
        // At 31 days in, gated actions fail, and the error names both the action and the feature.
        app.Clock.UtcNow = app.Clock.UtcNow.AddDays(31);

        Assert.Equal("auth.createBackup needs the 'export' feature: the trial has ended and no licence is active.",
            TestApp.Error(app.Send("auth.createBackup")));
        // The demo workspace is gated the same way.
        app.Ok("auth.openDemoWorkspace");
        Assert.Contains("needs the 'smart-report' feature", TestApp.Error(app.Send("reports.getDynamicReportData", new { year = 2026 })));
        Assert.Contains("needs the 'advanced-budget' feature", TestApp.Error(app.Send("reports.compareBudgetVsFact", new { year = 2026 })));
        // The other reports stay open.
        app.Ok("reports.getDashboardData");
    }

    [Fact]
    public void ActivationKeysThatDoNotVerifyAreRefusedAndNotStored()
    {
        using var app = new TestApp();
        app.SetUp();
        // A well-formed licence payload is wrapped in an envelope with a blank 64-byte signature,
        // so it cannot verify.
        var payload = new LicensePayload(1, "L-1", "telreza", new LicenseCustomer("C-1", null!), "personal", "2026-01-01", null!,
            ["advanced-budget", "export", "smart-report"], 1);
        string Licence(LicensePayload licence) => "BH-LIC-1." + Base64Url.Encode(LicenseCanonicalJson.SerializeEnvelope(new LicenseEnvelope(
            1, LicenseVerifier.SupportedAlgorithm, LicensePublicKeys.Production2026KeyId, licence, Base64Url.Encode(new byte[64]))));
        var badActivation = "BH-ACT-1." + Base64Url.Encode(Encoding.UTF8.GetBytes("{\"version\":1}")) + "." + Base64Url.Encode(new byte[64]);

        // Each key is paired with the status it must produce: a bad prefix or encoding is
        // malformed, a bad signature is invalidSignature, a newline in the licence id is
        // invalidPayload, and an activation code that does not verify or lacks a part is invalid.
        foreach (var (key, status) in new[]
                 {
                     ("", "malformed"), ("BH-LIC-1.%%%", "malformed"), ("XX-LIC-1.e30", "malformed"),
                     (Licence(payload), "invalidSignature"),
                     (Licence(payload with { LicenseId = "L-1\n" }), "invalidPayload"),
                     (badActivation, "invalid"), ("BH-ACT-1.onlytwo", "invalid")
                 })
        {
            var result = app.Send("auth.activateLicenseKey", new { activationKey = key });
            Assert.False(result.GetProperty("success").GetBoolean());
            Assert.Equal(status, result.GetProperty("status").GetString());
            Assert.False(string.IsNullOrWhiteSpace(result.GetProperty("error").GetString()));
            // Every refusal gives a non-empty error and keeps the trial state.
            Assert.Equal("trial", result.GetProperty("data").GetProperty("status").GetString());
        }

        // A message with no key at all counts as malformed.
        Assert.Equal("malformed", app.Send("auth.activateLicenseKey").GetProperty("status").GetString());
        // No refused key is written into the entitlement file.
        Assert.DoesNotContain("BH-", File.ReadAllText(Path.Combine(app.Paths.DataRoot, "entitlement.json")));
    }

    [Fact]
    public void RestoreRefusesAPackageWhoseChecksumDoesNotMatchAndKeepsTheData()
    {
        using var app = new TestApp();
        app.SetUpWithAccount();
        var backupPath = app.Data("auth.createBackup").GetProperty("backupPath").GetString()!;
        // The manifest entry is read, its recorded database hash is replaced with one that cannot
        // match, and the result is written back as a new entry.
        using (var archive = ZipFile.Open(backupPath, ZipArchiveMode.Update))
        {
            var entry = archive.GetEntry("manifest.json")!;
            JsonNode manifest;
            using (var stream = entry.Open()) manifest = JsonNode.Parse(stream)!;
            manifest["files"]!["database"]!["sha256"] = new string('0', 64);
            entry.Delete();
            using var writer = new StreamWriter(archive.CreateEntry("manifest.json").Open());
            writer.Write(manifest.ToJsonString());
        }

        var result = app.Send("auth.restoreBackup", new { packagePath = backupPath, confirmation = "RESTORE" });

        // The restore fails on the checksum, and the live data is left as it was.
        Assert.Equal("Failed to restore backup. Backup database checksum does not match the manifest.", TestApp.Error(result));
        Assert.Equal("Main", app.Data("accounts.getAll")[0].GetProperty("accountName").GetString());
        // A package path that does not exist is refused with its own error.
        Assert.Equal("Backup package was not found.",
            TestApp.Error(app.Send("auth.restoreBackup", new { packagePath = backupPath + ".missing", confirmation = "RESTORE" })));
    }

    [Fact]
    public void MigratorBringsAnOlderFileUpToTheModel()
    {
        using var app = new TestApp();
        // A demo file from an older build: budgets without UpdatedAt and Status, no other tables.
        using (var old = new SqliteConnection("Data Source=" + app.Session.DemoDatabasePath))
        {
            old.Open();
            using var command = old.CreateCommand();
            command.CommandText = "CREATE TABLE \"Budgets\" (\"Id\" INTEGER PRIMARY KEY AUTOINCREMENT, \"Month\" INTEGER NOT NULL, " +
                "\"Year\" INTEGER NOT NULL, \"Description\" TEXT, \"Currency\" TEXT, \"CreatedAt\" TEXT NOT NULL);" +
                "INSERT INTO \"Budgets\" (\"Month\", \"Year\", \"CreatedAt\") VALUES (1, 2020, '2020-01-01');";
            command.ExecuteNonQuery();
        }

        // Pools are cleared so the app opens the old file with its own connection.
        SqliteConnection.ClearAllPools();
        // The old file counts as a fresh start and gets seeded: twelve budgets, with June's marked
        // approved.
        Assert.True(app.Ok("auth.openDemoWorkspace").GetProperty("freshStart").GetBoolean());

        Assert.Equal(12, app.Data("budgets.getAll").GetArrayLength());
        using var db = app.Session.CreateDbContext();
        Assert.Equal("approved", db.Budgets.Single(b => b.Month == 6).Status);
        // A current file is left as it is.
        var schema = db.Database.SqlQueryRaw<string>("SELECT group_concat(sql, ';') AS Value FROM sqlite_master").Single();
        DatabaseSchemaMigrator.EnsureCompatible(db);
        Assert.Equal(schema, db.Database.SqlQueryRaw<string>("SELECT group_concat(sql, ';') AS Value FROM sqlite_master").Single());
        Assert.Contains("\"Status\" TEXT", schema);
    }
}

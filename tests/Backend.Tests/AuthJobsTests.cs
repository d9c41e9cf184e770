/*
 * Drives the vault, session, entitlement and backup jobs only through auth.* messages sent to a
 * TestApp, and checks the replies rather than internal state. Each test builds its own TestApp in
 * a using block. Most tests first call SetUp or SetUpWithAccount to create and unlock a vault.
 * They then lock, unlock, reset or restore it, and read auth.getAuthState,
 * auth.getEntitlementState or accounts.getAll to see the effect. Failures are checked by the error
 * text of the reply.
 */
using System.Text;
using System.Text.Json;
using Backend.Services;

namespace Backend.Tests;

/// <summary>
/// The vault, session, entitlement and backup jobs, each through its auth.* messages.
/// </summary>
public class AuthJobsTests
{
    [Fact]
    public void FirstRunCreatesTheVaultShowsARecoveryKeyAndStartsTheTrial()
    {
        using var app = new TestApp();
        // Before any setup there is no vault and the trial has not started, and both can be read
        // without unlocking anything.
        Assert.False(app.Data("auth.hasPinSetup").GetBoolean());
        Assert.Equal("notStarted", app.Data("auth.getEntitlementState").GetProperty("status").GetString());

        // SetUp returns the recovery key shown at vault creation: eight groups of four lowercase
        // hex digits joined by hyphens.
        Assert.Matches("^([0-9a-f]{4}-){7}[0-9a-f]{4}$", app.SetUp());

        var state = app.Data("auth.getAuthState");
        Assert.True(state.GetProperty("hasSetup").GetBoolean());
        Assert.True(state.GetProperty("isUnlocked").GetBoolean());
        // Creating the vault leaves the session unlocked and starts the trial at its full 30 days.
        Assert.Equal("trial", state.GetProperty("entitlement").GetProperty("status").GetString());
        Assert.Equal(30, state.GetProperty("entitlement").GetProperty("daysRemaining").GetInt32());
        // A second setup is refused while a vault exists, whatever PIN is sent.
        Assert.Equal("Vault already exists.", TestApp.Error(app.Send("auth.setupVault", new { pin = "654321" })));
    }

    [Fact]
    public void UnlockWithPin()
    {
        using var app = new TestApp();
        // SetUpWithAccount also adds an account named Main, and reading it after the unlock proves
        // the data opened again.
        app.SetUpWithAccount();
        app.Ok("auth.lock");

        app.Ok("auth.verifyPin", new { pin = TestApp.Pin });

        Assert.Equal("Main", app.Data("accounts.getAll")[0].GetProperty("accountName").GetString());
    }

    [Fact]
    public void UnlockWithRecoveryKeyThenResetPin()
    {
        using var app = new TestApp();
        var recoveryKey = app.SetUp();
        app.Ok("auth.lock");
        // A key of the wrong shape is refused and the vault stays locked.
        Assert.Equal("Invalid Recovery Key.", TestApp.Error(app.Send("auth.unlockWithRecoveryKey", new { recoveryKey = "0000-1111" })));

        // Surrounding spaces and uppercase hex are still accepted, so the key is compared after
        // trimming and without regard to case.
        app.Ok("auth.unlockWithRecoveryKey", new { recoveryKey = " " + recoveryKey.ToUpperInvariant() + " " });
        // After a recovery unlock the PIN can be replaced without knowing the old one.
        app.Ok("auth.resetPin", new { newPin = "246810" });
        app.Ok("auth.lock");

        Assert.Equal("Invalid PIN.", TestApp.Error(app.Send("auth.verifyPin", new { pin = TestApp.Pin })));
        app.Ok("auth.verifyPin", new { pin = "246810" });
        // The recovery key still opens the vault after the PIN changed.
        app.Ok("auth.lock");
        app.Ok("auth.unlockWithRecoveryKey", new { recoveryKey });
    }

    [Fact]
    public void ChangePin()
    {
        using var app = new TestApp();
        app.SetUp();
        // The old PIN is checked first, and a wrong one leaves the PIN unchanged.
        Assert.Equal("Invalid old PIN.", TestApp.Error(app.Send("auth.changePin", new { oldPin = "000000", newPin = "111111" })));

        app.Ok("auth.changePin", new { oldPin = TestApp.Pin, newPin = "111111" });
        app.Ok("auth.lock");

        // Only the success flag is checked here, since the old PIN no longer opens the vault.
        Assert.False(app.Send("auth.verifyPin", new { pin = TestApp.Pin }).GetProperty("success").GetBoolean());
        app.Ok("auth.verifyPin", new { pin = "111111" });
    }

    [Fact]
    public void LockAndReturnToPersonalWorkspaceLeaveTheDatabaseLocked()
    {
        using var app = new TestApp();
        app.SetUpWithAccount();
        app.Ok("auth.lock");
        // Once locked, the database refuses every non-auth action.
        Assert.Equal("Database is locked.", TestApp.Error(app.Send("accounts.getAll")));

        // The demo workspace opens without the PIN, but going back to the personal profile must
        // not reopen the locked database.
        app.Ok("auth.openDemoWorkspace");
        var reply = app.Reply("auth.returnToPersonalWorkspace");

        Assert.False(reply.GetProperty("isDemo").GetBoolean());
        Assert.Equal("personal", reply.GetProperty("result").GetProperty("data").GetProperty("activeProfile").GetString());
        Assert.Equal("Database is locked.", TestApp.Error(app.Send("accounts.getAll")));
    }

    [Fact]
    public void DemoWorkspaceOpensSeededAndResets()
    {
        using var app = new TestApp();
        // Reply gives the whole reply, where isDemo sits beside result.
        var reply = app.Reply("auth.openDemoWorkspace");
        Assert.True(reply.GetProperty("isDemo").GetBoolean());
        Assert.True(reply.GetProperty("result").GetProperty("freshStart").GetBoolean());
        // The first open seeds six accounts and reports a fresh start, and opening again keeps the
        // file and reports freshStart false.
        Assert.Equal(6, app.Data("accounts.getAll").GetArrayLength());
        Assert.False(app.Ok("auth.openDemoWorkspace").GetProperty("freshStart").GetBoolean());

        app.Ok("accounts.add", new { accountName = "Scratch", currency = "EUR" });
        // Resetting reseeds the demo, so the account added just before is gone.
        Assert.True(app.Ok("auth.resetDemoWorkspace").GetProperty("freshStart").GetBoolean());

        Assert.DoesNotContain(app.Data("accounts.getAll").EnumerateArray(), a => a.GetProperty("accountName").GetString() == "Scratch");
    }

    [Fact]
    public void EntitlementStateActivationRequestAndActivation()
    {
        using var app = new TestApp();
        app.SetUp();
        // During the trial all three features are granted, listed in this order.
        Assert.Equal(["advanced-budget", "export", "smart-report"],
            app.Data("auth.getEntitlementState").GetProperty("features").EnumerateArray().Select(f => f.GetString()));

        var request = app.Data("auth.getActivationRequest");
        Assert.Equal("telreza", request.GetProperty("productId").GetString());
        // The activation request is Base64Url-encoded JSON carrying the same machine id as the
        // reply, and a second request returns the same id.
        var code = request.GetProperty("activationRequest").GetString()!;
        var decoded = JsonDocument.Parse(Base64Url.Decode(code)).RootElement;
        Assert.Equal(request.GetProperty("machineId").GetString(), decoded.GetProperty("machineId").GetString());
        Assert.Equal(request.GetProperty("machineId").GetString(), app.Data("auth.getActivationRequest").GetProperty("machineId").GetString());

        // A key that does not verify fails but still returns the entitlement state, which stays at
        // trial.
        var activation = app.Send("auth.activateLicenseKey", new { activationKey = "BH-LIC-1.e30" });
        Assert.False(activation.GetProperty("success").GetBoolean());
        Assert.Equal("trial", activation.GetProperty("data").GetProperty("status").GetString());
    }

    [Fact]
    public void CreateBackupThenRestoreBringsBackTheSavedData()
    {
        using var app = new TestApp();
        app.SetUpWithAccount();
        // The backup file is written under the backup directory of the app's paths.
        var backupPath = app.Data("auth.createBackup").GetProperty("backupPath").GetString()!;
        Assert.StartsWith(app.Paths.BackupDirectory, backupPath);
        // This account is added after the backup, so the restore must remove it.
        app.Ok("accounts.add", new { accountName = "After backup", currency = "EUR" });

        // Without the typed confirmation the restore is refused, and a lowercase restore is
        // accepted.
        Assert.Equal("Type RESTORE to confirm the restore.", TestApp.Error(app.Send("auth.restoreBackup", new { packagePath = backupPath })));
        app.Ok("auth.restoreBackup", new { packagePath = backupPath, confirmation = "restore" });

        // After a restore the session is locked, and the PIN from the backup opens it with only
        // Main back.
        Assert.False(app.Data("auth.getAuthState").GetProperty("isUnlocked").GetBoolean());
        app.Ok("auth.verifyPin", new { pin = TestApp.Pin });
        Assert.Equal(["Main"], app.Data("accounts.getAll").EnumerateArray().Select(a => a.GetProperty("accountName").GetString()));
    }

    [Fact]
    public void ResetDatabaseRemovesTheVaultAndData()
    {
        using var app = new TestApp();
        app.SetUpWithAccount();
        // Any confirmation other than RESET is refused.
        Assert.Equal("Type RESET to confirm the reset.", TestApp.Error(app.Send("auth.resetDatabase", new { confirmation = "no" })));

        app.Ok("auth.resetDatabase", new { confirmation = "RESET" });

        // The reset deletes both the vault and the personal database file, so a new setup starts
        // with no accounts.
        Assert.False(app.Data("auth.hasPinSetup").GetBoolean());
        Assert.False(File.Exists(app.Session.PersonalDatabasePath));
        app.SetUp();
        Assert.Equal(0, app.Data("accounts.getAll").GetArrayLength());
    }

    [Fact]
    public void ExportRawDbKeyAndDatabaseInfo()
    {
        using var app = new TestApp();
        app.SetUp();

        // The raw key comes back as Base64 of 32 bytes, and only when the current PIN is given.
        var key = app.Data("auth.exportRawDbKey", new { pin = TestApp.Pin }).GetString()!;
        Assert.Equal(32, Convert.FromBase64String(key).Length);
        Assert.Equal("PIN verification failed.", TestApp.Error(app.Send("auth.exportRawDbKey", new { pin = "999999" })));

        // Database info reports the personal file path and that a vault exists.
        var info = app.Data("auth.exportDatabaseInfo");
        Assert.Equal(app.Session.PersonalDatabasePath, info.GetProperty("activeDatabasePath").GetString());
        Assert.True(info.GetProperty("vaultExists").GetBoolean());
    }

    [Fact]
    public void CopyToClipboardRefusesEmptyText()
    {
        using var app = new TestApp();
        // Text that is only whitespace counts as empty.
        Assert.Equal("Clipboard text is required.", TestApp.Error(app.Send("auth.copyToClipboard", new { text = " " })));
    }
}

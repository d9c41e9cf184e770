using System.Text.Json;
using Backend.Infrastructure;
using Backend.Services;
using Microsoft.Data.Sqlite;

// The master key and the PIN counter are static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests;

public sealed class TestClock : IClock
{
    public DateTimeOffset UtcNow { get; set; }
    public DateTime Today => UtcNow.UtcDateTime.Date;
}

/// <summary>
/// The program as Program joins it (a session and a MessageHandler), on a temporary data root and a
/// fixed clock.
/// </summary>
public sealed class TestApp : IDisposable
{
    public const string Pin = "123456";
    private int _nextId;

    public TestApp()
    {
        SQLitePCL.Batteries_V2.Init();
        AuthService.ResetRuntimeStateForTesting();
        Paths = new AppPaths(Path.Combine(Path.GetTempPath(), "backend-tests-" + Guid.NewGuid().ToString("N")));
        Session = new BackendSessionService(Paths);
        Handler = new MessageHandler(new MessageHandlerDependencies { AppPaths = Paths, Clock = Clock, Session = Session });
    }

    public AppPaths Paths { get; }
    public TestClock Clock { get; } = new() { UtcNow = new DateTimeOffset(2026, 5, 17, 9, 0, 0, TimeSpan.Zero) };
    public BackendSessionService Session { get; }
    internal MessageHandler Handler { get; }

    /// <summary>
    /// Sends one message and returns the whole reply.
    /// </summary>
    public JsonElement Reply(string action, object? data = null)
    {
        var message = JsonSerializer.Serialize(new { id = ++_nextId, action, data });
        var reply = JsonDocument.Parse(Handler.HandleAsync(message).GetAwaiter().GetResult()).RootElement;
        Assert.Equal(_nextId, reply.GetProperty("id").GetInt32());
        return reply;
    }

    public JsonElement Send(string action, object? data = null) => Reply(action, data).GetProperty("result");

    /// <summary>
    /// Sends a message that must succeed and returns its result.
    /// </summary>
    public JsonElement Ok(string action, object? data = null)
    {
        var result = Send(action, data);
        var flag = result.TryGetProperty("success", out var success) ? success : result.GetProperty("ok");
        Assert.True(flag.GetBoolean(), action + ": " + result);
        return result;
    }

    public JsonElement Data(string action, object? data = null) => Ok(action, data).GetProperty("data");

    /// <summary>
    /// First run: creates the vault with <see cref="Pin"/> and returns the recovery key.
    /// </summary>
    public string SetUp() => Ok("auth.setupVault", new { pin = Pin }).GetProperty("recoveryKey").GetString()!;

    /// <summary>
    /// A personal workspace with EUR and an account "Main" holding 1000.
    /// </summary>
    public void SetUpWithAccount()
    {
        SetUp();
        Ok("currencies.add", new { code = "eur", name = "Euro" });
        Ok("accounts.add", new { accountName = "Main", balance = 1000, currency = "EUR" });
    }

    public static string Error(JsonElement result) =>
        (result.TryGetProperty("error", out var error) ? error : result.GetProperty("message")).GetString()!;

    public void Dispose()
    {
        Session.Lock();
        AuthService.ResetRuntimeStateForTesting();
        SqliteConnection.ClearAllPools();
        Directory.Delete(Paths.DataRoot, recursive: true);
    }
}

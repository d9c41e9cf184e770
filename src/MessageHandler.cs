/*
 * Turns one JSON text message from the page into one JSON text reply. HandleAsync parses the
 * envelope, and DispatchAsync first rejects unknown actions, then gates licensed features. Auth
 * actions then go to the shared AuthService through a fixed switch. Every other action runs only
 * while the session is unlocked, on a service method found by reflection when the type loads. Each
 * non-auth message gets its own RuntimeServices on a fresh database context, disposed when the
 * message finishes. Failures become a result of success false with an error text, so the page gets
 * an answer carrying its id.
 */
using System.Reflection;
using System.Text.Json;
using Backend.Services;
using Serilog;

namespace Backend;

/// <summary>
/// Routes each page message, {"id", "action": "group.method", "data"}, to AuthService or to a
/// service of a RuntimeServices built for that one message, and answers
/// {"id", "action", "isDemo", "result"} with the service's result as it is.
/// </summary>
internal sealed class MessageHandler
{
    /// <summary>
    /// Actions that only the trial or a licence carrying the feature may run.
    /// </summary>
    private static readonly Dictionary<string, string> RequiredFeatures = new(StringComparer.Ordinal)
    {
        ["reports.getDynamicReportData"] = FeatureIds.SmartReport,
        ["reports.compareBudgetVsFact"] = FeatureIds.AdvancedBudget,
        ["auth.createBackup"] = FeatureIds.Export,
    };

    /// <summary>
    /// Every public Task&lt;object&gt; method of each RuntimeServices service, keyed
    /// "group.method": the property and the method name without Async, first letters small.
    /// </summary>
    private static readonly Dictionary<string, (PropertyInfo Service, MethodInfo Method)> ServiceActions =
        typeof(RuntimeServices).GetProperties()
            .SelectMany(service => service.PropertyType
                .GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .Where(method => method.ReturnType == typeof(Task<object>))
                .Select(method => (Service: service, Method: method)))
            .ToDictionary(
                entry => CamelCase(entry.Service.Name) + "." + CamelCase(entry.Method.Name.EndsWith("Async", StringComparison.Ordinal)
                    ? entry.Method.Name[..^"Async".Length]
                    : entry.Method.Name),
                StringComparer.Ordinal);

    /// <summary>
    /// Stands in for data that is absent or JSON null, so a service always receives an element.
    /// </summary>
    private static readonly JsonElement EmptyData = JsonDocument.Parse("{}").RootElement;

    private readonly MessageHandlerDependencies _dependencies;
    private readonly IClock _clock;
    private readonly JsonSerializerOptions _jsonOptions;
    private readonly BackendSessionService _session;
    private readonly AuthService _auth;
    private readonly Func<bool> _isDemoProfileActive;

    public MessageHandler(BackendSessionService session)
        : this(new MessageHandlerDependencies { Session = session })
    {
    }

    /// <summary>
    /// Every dependency may be left null and falls back to a default. The session is set before
    /// AuthService is built with it, so locking or unlocking through auth changes what
    /// DispatchAsync sees in IsUnlocked.
    /// </summary>
    public MessageHandler(MessageHandlerDependencies dependencies)
    {
        _dependencies = dependencies;
        var appPaths = dependencies.AppPaths ?? AppPaths.Default;
        _clock = dependencies.Clock ?? SystemClock.Instance;
        _jsonOptions = dependencies.JsonOptions ?? new JsonSerializerOptions(JsonSerializerDefaults.Web);
        _session = dependencies.Session ?? new BackendSessionService(appPaths);
        _auth = dependencies.Auth ?? new AuthService(appPaths, _clock, session: _session);
        // The default reads the session's flag at each call, not once here.
        _isDemoProfileActive = dependencies.IsDemoProfileActive ?? (() => _session.IsDemoProfileActive);
    }

    public async Task<string> HandleAsync(string message)
    {
        JsonElement? id = null;
        string? action = null;
        object result;
        try
        {
            using var document = JsonDocument.Parse(message);
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                // Cloned because id is serialized after the using block has disposed the document;
                // data is cloned the same way, so services hold no element of it.
                id = root.TryGetProperty("id", out var idElement) ? idElement.Clone() : null;
                // An action that is present but not a string is treated as missing.
                action = root.TryGetProperty("action", out var actionElement) && actionElement.ValueKind == JsonValueKind.String
                    ? actionElement.GetString()
                    : null;
                var data = root.TryGetProperty("data", out var dataElement) && dataElement.ValueKind != JsonValueKind.Null
                    ? dataElement.Clone()
                    : EmptyData;
                result = string.IsNullOrWhiteSpace(action)
                    ? new { success = false, error = "The message has no action." }
                    : await DispatchAsync(action, data);
            }
            else
            {
                result = new { success = false, error = "The message is not a JSON object." };
            }
        }
        catch (JsonException) when (action is null)
        {
            // Only JsonDocument.Parse can throw here while action is still null; a JsonException
            // from a service arrives after action is set and goes to the logged catch below.
            result = new { success = false, error = "The message is not valid JSON." };
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Action {Action} failed.", action);
            result = new { success = false, error = ex.Message };
        }

        // isDemo is read after the action ran, so it reflects any profile switch the action made.
        return JsonSerializer.Serialize(new { id, action, isDemo = _isDemoProfileActive(), result }, _jsonOptions);
    }

    /// <summary>
    /// Order matters: the feature gate runs before auth routing, so auth.createBackup is gated too,
    /// and the lock check comes after auth, so auth actions work on a locked database.
    /// </summary>
    private async Task<object> DispatchAsync(string action, JsonElement data)
    {
        var isAuth = action.StartsWith("auth.", StringComparison.Ordinal);
        if (!isAuth && !ServiceActions.ContainsKey(action))
        {
            return UnknownAction(action);
        }

        if (RequiredFeatures.TryGetValue(action, out var feature)
            && !_auth.GetEntitlementStateValue().Features.Contains(feature))
        {
            return new { success = false, error = $"{action} needs the '{feature}' feature: the trial has ended and no licence is active." };
        }

        if (isAuth)
        {
            return await HandleAuthAsync(action["auth.".Length..], data);
        }

        if (!_session.IsUnlocked)
        {
            return new { success = false, error = "Database is locked." };
        }

        var (service, method) = ServiceActions[action];
        using var services = new RuntimeServices(_session.CreateDbContext(), ownsDb: true, _dependencies, _clock);
        // A service method takes either no parameter or the data element as its only one.
        var arguments = method.GetParameters().Length == 0 ? [] : new object[] { data };
        // DoNotWrapExceptions lets the service's own exception reach HandleAsync, so its message
        // becomes the error rather than a TargetInvocationException's.
        return await (Task<object>)method.Invoke(service.GetValue(services), BindingFlags.DoNotWrapExceptions, null, arguments, null)!;
    }

    /// <summary>
    /// Auth methods are matched by their name after the auth. prefix; only the two workspace
    /// methods are awaited, and an unmatched name is reported with the prefix restored.
    /// </summary>
    private async Task<object> HandleAuthAsync(string method, JsonElement data) => method switch
    {
        "hasPinSetup" => _auth.HasPinSetup(),
        "getAuthState" => _auth.GetAuthState(),
        "getEntitlementState" => _auth.GetEntitlementState(),
        "getActivationRequest" => _auth.GetActivationRequest(),
        "activateLicenseKey" => _auth.ActivateLicenseKey(data),
        "setupVault" => _auth.SetupVault(data),
        "verifyPin" => _auth.VerifyPin(data),
        "unlockWithRecoveryKey" => _auth.UnlockWithRecoveryKey(data),
        "changePin" => _auth.ChangePin(data),
        "resetPin" => _auth.ResetPin(data),
        "exportRawDbKey" => _auth.ExportRawDbKey(data),
        "exportDatabaseInfo" => _auth.ExportDatabaseInfo(),
        "createBackup" => _auth.CreateBackup(),
        "restoreBackup" => _auth.RestoreBackup(data),
        "resetDatabase" => _auth.ResetDatabase(data),
        "lock" => _auth.Lock(),
        "openDemoWorkspace" => await _auth.OpenDemoWorkspaceAsync(),
        "resetDemoWorkspace" => await _auth.ResetDemoWorkspaceAsync(),
        "returnToPersonalWorkspace" => _auth.ReturnToPersonalWorkspace(),
        "copyToClipboard" => _auth.CopyToClipboard(data),
        _ => UnknownAction("auth." + method)
    };

    private static object UnknownAction(string action) =>
        new { success = false, error = $"Unknown action '{action}'." };

    /// <summary>
    /// Lowers only the first character: a property Reports and a method GetDynamicReportDataAsync,
    /// with Async trimmed, give reports.getDynamicReportData.
    /// </summary>
    private static string CamelCase(string name) => char.ToLowerInvariant(name[0]) + name[1..];
}

using Serilog;

namespace Backend.Infrastructure;

public static class BackendLogging
{
    /// <summary>
    /// Sends the global Serilog logger to DataRoot/logs, one file a day.
    /// </summary>
    public static void Configure(IAppPathProvider appPaths)
    {
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(
                Path.Combine(appPaths.DataRoot, "logs", "backend-.log"),
                rollingInterval: RollingInterval.Day)
            .CreateLogger();
    }
}

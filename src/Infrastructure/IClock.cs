namespace Backend.Infrastructure;

/// <summary>
/// Source of the current time, so trial, due-date and report logic can run against a fixed day.
/// </summary>
public interface IClock
{
    DateTime Today { get; }
    DateTimeOffset UtcNow { get; }
}

public sealed class SystemClock : IClock
{
    public static SystemClock Instance { get; } = new();

    public DateTime Today => DateTime.Today;
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}

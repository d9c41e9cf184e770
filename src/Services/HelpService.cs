namespace Backend.Services;

/// <summary>
/// Placeholder for the help screen's service; no message calls it yet.
/// </summary>
public class HelpService
{
}

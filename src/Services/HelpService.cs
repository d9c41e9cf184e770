namespace Backend.Services;

/// <summary>
/// The type of MessageHandlerDependencies.Help; no message calls a member of it.
/// </summary>
public class HelpService
{
}

namespace Backend.Data;

/// <summary>
/// Which database file the session works on; Personal comes first, so a new session starts on it.
/// </summary>
public enum DatabaseProfile
{
    Personal,
    Demo
}

/*
 * A key-value setting looked up by its text key; the value may be null.
 */
namespace Backend.Models;

public class Setting
{
    public string Key { get; set; } = "";
    public string? Value { get; set; }
}

/*
 * Saved description text with its context, optional category or source ids, a usage count and a
 * last-use time kept as text.
 */
namespace Backend.Models;

public class DescriptionTemplate
{
    public int Id { get; set; }
    public string Text { get; set; } = "";
    public string Context { get; set; } = "";
    public int? CategoryId { get; set; }
    public int? SourceId { get; set; }
    public int UsageCount { get; set; }
    public string? LastUsedAt { get; set; }
}

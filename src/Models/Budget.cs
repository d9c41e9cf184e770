/*
 * A budget for a month and year, with an optional description, currency and status, and its
 * creation and update times held as text.
 */
namespace Backend.Models;

public class Budget
{
    public int Id { get; set; }
    public int Month { get; set; }
    public int Year { get; set; }
    public string? Description { get; set; }
    public string? Currency { get; set; }
    public string CreatedAt { get; set; } = "";
    public string? UpdatedAt { get; set; }
    public string? Status { get; set; }
}

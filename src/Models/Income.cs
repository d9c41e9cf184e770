/*
 * An income entry tied to a source and an account by both id and navigation; the date is a string
 * and the description is optional.
 */
namespace Backend.Models;

public class Income
{
    public int Id { get; set; }
    public string Date { get; set; } = "";
    public double Amount { get; set; }
    public int SourceId { get; set; }
    public IncomeSource Source { get; set; } = null!;
    public int AccountId { get; set; }
    public Account Account { get; set; } = null!;
    public string? Description { get; set; }
}

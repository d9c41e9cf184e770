/*
 * A categorised entry on one account, with a text date and a text Type beside the amount; its
 * category and account navigations are required.
 */
namespace Backend.Models;

public class Transaction
{
    public int Id { get; set; }
    public string Date { get; set; } = "";
    public double Amount { get; set; }
    public int CategoryId { get; set; }
    public Category Category { get; set; } = null!;
    public int AccountId { get; set; }
    public Account Account { get; set; } = null!;
    public string? Description { get; set; }
    public string Type { get; set; } = "";
}

/*
 * Moves an amount from one account to another. ConvertedAmount is optional, while ConversionRate
 * is a plain double that is always stored. The account ids are required, though both account
 * navigations may be null.
 */
namespace Backend.Models;

public class Transfer
{
    public int Id { get; set; }
    public string Date { get; set; } = "";
    public int FromAccountId { get; set; }
    public Account? FromAccount { get; set; }
    public int ToAccountId { get; set; }
    public Account? ToAccount { get; set; }
    public double Amount { get; set; }
    public double? ConvertedAmount { get; set; }
    public double ConversionRate { get; set; }
    public string? OperationType { get; set; }
}

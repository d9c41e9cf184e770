/*
 * A repeating payment with an amount, a currency, a due day and a text recurrence; its type, start
 * and end dates, notes, account and category are all optional.
 */
namespace Backend.Models;

public class RecurringPayment
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public double Amount { get; set; }
    public string Currency { get; set; } = "";
    public int DueDay { get; set; }
    public string Recurrence { get; set; } = "";
    public string? Type { get; set; }
    public string? StartDate { get; set; }
    public string? EndDate { get; set; }
    public string? Notes { get; set; }
    public int? AccountId { get; set; }
    public Account? Account { get; set; }
    public int? CategoryId { get; set; }
    public Category? Category { get; set; }
}

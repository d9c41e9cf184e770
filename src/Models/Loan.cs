/*
 * A loan's name, original and outstanding amounts, interest rate and currency, with its start and
 * due dates held as strings.
 */
namespace Backend.Models;

public class Loan
{
    public int Id { get; set; }
    public string LoanName { get; set; } = "";
    public double LoanAmount { get; set; }
    public double OutstandingAmount { get; set; }
    public double InterestRate { get; set; }
    public string Currency { get; set; } = "";
    public string StartDate { get; set; } = "";
    public string DueDate { get; set; } = "";
}

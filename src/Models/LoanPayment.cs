/*
 * A payment against a loan, dated by text; the paying account is optional, since AccountId and
 * Account are nullable.
 */
namespace Backend.Models;

public class LoanPayment
{
    public int Id { get; set; }
    public int LoanId { get; set; }
    public Loan Loan { get; set; } = null!;
    public int? AccountId { get; set; }
    public Account? Account { get; set; }
    public string PaymentDate { get; set; } = "";
    public double PaymentAmount { get; set; }
}

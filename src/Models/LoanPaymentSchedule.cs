/*
 * One scheduled instalment of a loan: a due date as text and the amount due.
 */
namespace Backend.Models;

public class LoanPaymentSchedule
{
    public int Id { get; set; }
    public int LoanId { get; set; }
    public Loan Loan { get; set; } = null!;
    public string DueDate { get; set; } = "";
    public double AmountDue { get; set; }
}

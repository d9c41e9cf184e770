/*
 * An account entity with a name, a currency, an initial and a current balance, and an active flag.
 */
namespace Backend.Models;

public class Account
{
    public int Id { get; set; }
    public string AccountName { get; set; } = "";
    public double Balance { get; set; }
    public string Currency { get; set; } = "";
    public double InitialBalance { get; set; }
    public bool IsActive { get; set; }
}

/*
 * Serves transfer and currency-exchange requests through one EF Core context: two queries list
 * same-currency transfers and cross-currency exchanges within a date range, two writers move
 * balances and record a Transfer row, and a delete reverses a recorded row. Each method reads its
 * arguments from a JSON element and returns an anonymous object with a success flag plus data or a
 * message. Balance edits and the row insert or removal are tracked on the shared context and
 * written by the single SaveChangesAsync at the end of each writing method, so an early validation
 * return changes nothing. The highest Transfer Id ties the listings' CanRevert flag to the one row
 * DeleteAsync accepts.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Backend.Data;
using Backend.Models;

namespace Backend.Services;

public class TransferService
{
    private readonly AppDbContext _db;

    public TransferService(AppDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Dates are compared as strings, so the inclusive range works only when stored and supplied
    /// dates use a format whose text order matches time order.
    /// </summary>
    public async Task<object> GetTransfersAsync(JsonElement data)
    {
        var startDate = data.GetProperty("startDate").GetString();
        var endDate = data.GetProperty("endDate").GetString();

        // Get the latest transfer ID to check which one can be reverted
        var latestTransferId = await _db.Transfers.MaxAsync(t => (int?)t.Id);

        // Only rows whose two accounts share a currency are listed, newest date first, with Id
        // breaking ties within a day. CanRevert matches the table-wide maximum Id, which may lie
        // outside the range, in which case no listed row is flagged.
        var transfers = await _db.Transfers
            .Include(t => t.FromAccount)
            .Include(t => t.ToAccount)
            .Where(t => t.FromAccount!.Currency == t.ToAccount!.Currency &&
                        string.Compare(t.Date, startDate) >= 0 && 
                        string.Compare(t.Date, endDate) <= 0)
            .OrderByDescending(t => t.Date)
            .ThenByDescending(t => t.Id)
            .Select(t => new {
                t.Id,
                t.Date,
                t.Amount,
                FromAccount = t.FromAccount!.AccountName,
                ToAccount = t.ToAccount!.AccountName,
                CanRevert = latestTransferId != null && t.Id == latestTransferId
            })
            .ToListAsync();

        return new { success = true, data = transfers };
    }

    public async Task<object> GetCurrencyExchangesAsync(JsonElement data)
    {
        var startDate = data.GetProperty("startDate").GetString();
        var endDate = data.GetProperty("endDate").GetString();

        // Taking the maximum of a nullable Id yields null on an empty table instead of throwing,
        // which leaves every CanRevert false.
        var latestTransferId = await _db.Transfers.MaxAsync(t => (int?)t.Id);

        var transfers = await _db.Transfers
            .Include(t => t.FromAccount)
            .Include(t => t.ToAccount)
            .Where(t => t.FromAccount!.Currency != t.ToAccount!.Currency &&
                        string.Compare(t.Date, startDate) >= 0 && 
                        string.Compare(t.Date, endDate) <= 0)
            .OrderByDescending(t => t.Date)
            .ThenByDescending(t => t.Id)
            .Select(t => new {
                t.Id,
                t.Date,
                Amount = t.Amount + " (" + t.FromAccount!.Currency + ")",
                ConvertedAmount = t.ConvertedAmount + " (" + t.ToAccount!.Currency + ")",
                t.ConversionRate,
                FromAccount = t.FromAccount!.AccountName,
                ToAccount = t.ToAccount!.AccountName,
                t.OperationType,
                CanRevert = latestTransferId != null && t.Id == latestTransferId
            })
            .ToListAsync();

        return new { success = true, data = transfers };
    }

    public async Task<object> TransferAsync(JsonElement data)
    {
        var fromName = data.GetProperty("fromAccount").GetString();
        var toName = data.GetProperty("toAccount").GetString();
        var amount = data.GetProperty("amount").GetDouble();
        // The amount is validated before any other field is read, and the validation result
        // becomes the response as is.
        var validationError = MoneyValidation.RequirePositiveAmount(amount, "Transfer amount");
        if (validationError is not null)
        {
            return validationError;
        }

        var dateStr = data.GetProperty("date").GetString();

        // Names are compared before any lookup; if several accounts share a name,
        // FirstOrDefaultAsync takes whichever the database returns first.
        if (fromName == toName)
            return new { success = false, message = "Source and target accounts must be different." };

        var from = await _db.Accounts.FirstOrDefaultAsync(a => a.AccountName == fromName);
        var to = await _db.Accounts.FirstOrDefaultAsync(a => a.AccountName == toName);

        if (from == null) return new { success = false, message = $"Source account '{fromName}' not found." };
        if (to == null) return new { success = false, message = $"Target account '{toName}' not found." };
        if (from.Currency != to.Currency) return new { success = false, message = "Accounts must have the same currency for direct transfer." };
        // The source may reach exactly zero but never below; a balance of 100 and an amount of 100
        // passes and leaves 0.
        if (from.Balance < amount) return new { success = false, message = $"Not enough funds in source account '{fromName}'." };

        from.Balance -= amount;
        to.Balance += amount;

        // Storing ConvertedAmount equal to Amount and a rate of 1.0 lets DeleteAsync reverse a
        // plain transfer with the same arithmetic as an exchange.
        _db.Transfers.Add(new Transfer
        {
            FromAccountId = from.Id,
            ToAccountId = to.Id,
            Amount = amount,
            ConvertedAmount = amount,
            ConversionRate = 1.0,
            Date = dateStr,
            OperationType = "transfer"
        });

        await _db.SaveChangesAsync();
        return new { success = true, message = $"Transferred {amount} {from.Currency} from '{fromName}' to '{toName}'." };
    }

    public async Task<object> ExchangeAsync(JsonElement data)
    {
        var fromName = data.GetProperty("fromAccount").GetString();
        var toName = data.GetProperty("toAccount").GetString();
        var amount = data.GetProperty("amount").GetDouble();
        var validationError = MoneyValidation.RequirePositiveAmount(amount, "Exchange amount");
        if (validationError is not null)
        {
            return validationError;
        }

        var conversionRate = data.GetProperty("conversionRate").GetDouble();
        var dateStr = data.GetProperty("date").GetString();
        // When the request omits operationType it is treated as a buy.
        var operationType = data.TryGetProperty("operationType", out var opProp) ? opProp.GetString() : "buy";

        if (fromName == toName)
            return new { success = false, message = "Source and target accounts must be different." };

        var from = await _db.Accounts.FirstOrDefaultAsync(a => a.AccountName == fromName);
        var to = await _db.Accounts.FirstOrDefaultAsync(a => a.AccountName == toName);

        if (from == null || to == null) return new { success = false, message = "Invalid accounts selected." };
        if (from.Currency == to.Currency) return new { success = false, message = "Accounts must have different currencies for exchange." };
        if (from.Balance < amount) return new { success = false, message = $"Not enough funds in source account '{fromName}'." };
        // Rejecting rates of zero or below keeps the division in the next step away from zero or
        // sign flips.
        if (conversionRate <= 0) return new { success = false, message = "Invalid conversion rate provided." };

        // Only "buy" divides; any other string multiplies and is stored as sent. With amount 100
        // and rate 4, a buy credits 25 and anything else credits 400.
        double convertedAmount = operationType == "buy" ? (amount / conversionRate) : (amount * conversionRate);

        from.Balance -= amount;
        to.Balance += convertedAmount;

        _db.Transfers.Add(new Transfer
        {
            FromAccountId = from.Id,
            ToAccountId = to.Id,
            Amount = amount,
            ConvertedAmount = convertedAmount,
            ConversionRate = conversionRate,
            Date = dateStr,
            OperationType = operationType
        });

        await _db.SaveChangesAsync();
        // The message rounds the credited amount to two decimals, while the balance and the stored
        // row keep the unrounded value.
        return new { success = true, message = $"Exchanged {amount} {from.Currency} to {convertedAmount:F2} {to.Currency} ({operationType})." };
    }

    public async Task<object> DeleteAsync(JsonElement data)
    {
        var id = data.GetProperty("id").GetInt32();

        // Ensure we only revert the most recent transfer to maintain balance integrity
        int? latestTransferId = await _db.Transfers.MaxAsync(t => (int?)t.Id);
        // Null here means the table has no transfers at all.
        if (latestTransferId == null)
        {
            return new { success = false, message = "No transfers found." };
        }
        
        // Only the row with the highest Id may be deleted, so transfers are undone strictly in
        // reverse order of their Ids.
        if (id != latestTransferId.Value)
        {
            return new { success = false, message = "You can only delete the most recent transfer to maintain balance integrity." };
        }

        var transfer = await _db.Transfers.FindAsync(id);
        if (transfer == null) return new { success = false, message = $"Transfer ID {id} not found." };

        // Refund
        var toAccount = await _db.Accounts.FindAsync(transfer.ToAccountId);

        // The target must still hold what it was credited, falling back to Amount when
        // ConvertedAmount is null; if the target account is gone the check is skipped.
        if (toAccount != null && toAccount.Balance < (transfer.ConvertedAmount ?? transfer.Amount))
        {
            return new { success = false, message = "Cannot delete transfer because it would cause a negative balance in target account." };
        }

        var fromAccount = await _db.Accounts.FindAsync(transfer.FromAccountId);

        // The source regains the original Amount and the target loses the credited amount; a
        // missing account is skipped, yet the row is still removed.
        if (fromAccount != null) fromAccount.Balance += transfer.Amount;
        if (toAccount != null) toAccount.Balance -= (transfer.ConvertedAmount ?? transfer.Amount);

        _db.Transfers.Remove(transfer);
        await _db.SaveChangesAsync();
        return new { success = true, message = $"Transfer ID {id} deleted and balances updated." };
    }
}

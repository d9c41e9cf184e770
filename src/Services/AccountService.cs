/*
 * Lists, adds and deletes accounts, reading request fields from a JsonElement. It answers with
 * anonymous objects carrying a success flag and either data or a message. Each write is saved at
 * once with SaveChangesAsync. Adding rejects a duplicate name or a currency not in the Currencies
 * table; deleting refuses an account still referenced by transactions, incomes or loan payments.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Backend.Data;
using Backend.Models;

namespace Backend.Services;

public class AccountService
{
    private readonly AppDbContext _db;

    public AccountService(AppDbContext db) => _db = db;

    public async Task<object> GetAllAsync()
    {
        // The projection sends only these six fields, so any other column on Account never reaches
        // the caller.
        var accounts = await _db.Accounts.Select(a => new
        {
            a.Id,
            a.AccountName,
            a.Balance,
            a.Currency,
            a.InitialBalance,
            a.IsActive
        }).ToListAsync();

        return new { success = true, data = accounts };
    }

    public async Task<object> AddAsync(JsonElement data)
    {
        // GetProperty throws KeyNotFoundException when accountName is absent; the ! only silences
        // the nullable warning.
        var name = data.GetProperty("accountName").GetString()!;
        // A missing balance becomes 0, and the same value seeds both Balance and InitialBalance
        // below.
        var balance = data.TryGetProperty("balance", out var b) ? b.GetDouble() : 0;
        // The code is uppercased before lookup, so "eur" becomes "EUR"; a missing currency becomes
        // "USD", which must still exist in Currencies to pass the check below.
        var currency = data.TryGetProperty("currency", out var c) ? c.GetString()!.ToUpper() : "USD";

        // The duplicate-name check runs first, so a taken name is reported even when the currency
        // is also invalid.
        var exists = await _db.Accounts.AnyAsync(a => a.AccountName == name);
        if (exists) return new { success = false, message = $"Account '{name}' already exists" };

        var currencyExists = await _db.Currencies.AnyAsync(cur => cur.Code == currency);
        if (!currencyExists) return new { success = false, message = $"Currency '{currency}' is not in the allowed list. Add it in Settings first." };

        _db.Accounts.Add(new Account
        {
            AccountName = name,
            Balance = balance,
            Currency = currency,
            InitialBalance = balance,
            IsActive = true
        });
        await _db.SaveChangesAsync();

        return new { success = true, message = $"Account '{name}' added successfully" };
    }

    public async Task<object> DeleteAsync(JsonElement data)
    {
        var name = data.GetProperty("accountName").GetString()!;
        var account = await _db.Accounts.FirstOrDefaultAsync(a => a.AccountName == name);
        if (account == null) return new { success = false, message = $"Account '{name}' not found" };

        // Three separate queries; a match in any one blocks deletion so those records never lose
        // their account.
        var hasTransactions = await _db.Transactions.AnyAsync(t => t.AccountId == account.Id);
        var hasIncomes      = await _db.Incomes.AnyAsync(i => i.AccountId == account.Id);
        var hasLoanPayments = await _db.LoanPayments.AnyAsync(p => p.AccountId == account.Id);
        if (hasTransactions || hasIncomes || hasLoanPayments)
            return new { success = false, message = $"Cannot delete account '{name}' because it is used in transactions, incomes, or loan payments." };

        _db.Accounts.Remove(account);
        await _db.SaveChangesAsync();
        return new { success = true, message = $"Account '{name}' deleted successfully" };
    }
}

using Backend.Data;
using Backend.Models;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace Backend.Services;

/// <summary>
/// Currencies are keyed by code, which is upper-cased on add, delete and lookup so "usd" and "USD"
/// are one currency.
/// </summary>
public class CurrencyService
{
    private readonly AppDbContext _db;
    public CurrencyService(AppDbContext db) { _db = db; }

    public async Task<object> GetAllAsync()
    {
        var result = await _db.Currencies.Select(c => new { c.Code, c.Name }).OrderBy(c => c.Code).ToListAsync();
        return new { success = true, data = result };
    }

    public async Task<object> AddAsync(JsonElement data)
    {
        // Upper-casing here keeps the duplicate check and the stored key consistent with
        // DeleteAsync and ExistsAsync.
        var code = data.GetProperty("code").GetString()!.ToUpper();
        var name = data.GetProperty("name").GetString()!;
        if (await _db.Currencies.AnyAsync(c => c.Code == code))
            return new { success = false, message = $"Currency '{code}' already exists" };
        _db.Currencies.Add(new Currency { Code = code, Name = name });
        await _db.SaveChangesAsync();
        return new { success = true, message = $"Currency '{code}' added successfully" };
    }

    public async Task<object> DeleteAsync(JsonElement data)
    {
        // Accounts, loans and recurring payments store the code as a string, so the usage check
        // compares against the upper-cased form.
        var code = data.GetProperty("code").GetString()!.ToUpper();
        
        // Check if used
        bool inUse = await _db.Accounts.AnyAsync(a => a.Currency == code) ||
                     await _db.Loans.AnyAsync(l => l.Currency == code) ||
                     await _db.RecurringPayments.AnyAsync(r => r.Currency == code);

        if (inUse)
            return new { success = false, message = $"Cannot delete currency '{code}' because it is used in accounts, loans, or recurring payments." };

        // FindAsync looks up by primary key, which this call treats as the code.
        var cur = await _db.Currencies.FindAsync(code);
        if (cur == null)
            return new { success = false, message = $"Currency '{code}' not found" };
            
        _db.Currencies.Remove(cur);
        await _db.SaveChangesAsync();
        return new { success = true, message = $"Currency '{code}' deleted successfully" };
    }

    public async Task<bool> ExistsAsync(string code)
        => await _db.Currencies.AnyAsync(c => c.Code == code.ToUpper());
}

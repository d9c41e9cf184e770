/*
 * Stores and returns recurring payment records through the EF Core context, answering every call
 * with an anonymous object holding a success flag plus data or a message. Adds read a raw
 * JsonElement, turn account and category names into ids, validate the amount, then save. The due
 * and upcoming reads load the whole table into memory and test each row with
 * RecurringPaymentSchedule against the clock's current date. Type is reduced to "income" or
 * "expense" both when saving and when returning rows.
 */
using System;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Backend.Data;
using Backend.Models;
using Backend.Infrastructure;

namespace Backend.Services;

public class RecurringPaymentService
{
    private readonly AppDbContext _db;
    private readonly IClock _clock;

    public RecurringPaymentService(AppDbContext db, IClock? clock = null)
    {
        _db = db;
        // A null clock falls back to SystemClock.Instance, so a caller can pass a fixed clock to
        // make the due and upcoming queries run against a chosen date.
        _clock = clock ?? SystemClock.Instance;
    }

    // Get all recurring payments
    public async Task<object> GetAllAsync()
    {
        // Account and Category are loaded eagerly so their names can be read; a row whose
        // navigation is null reports "Unknown" for that name.
        var payments = await _db.RecurringPayments
            .Include(r => r.Account)
            .Include(r => r.Category)
            .ToListAsync();

        var response = payments.Select(r => new
        {
            id = r.Id,
            name = r.Name,
            amount = r.Amount,
            currency = r.Currency,
            dueDay = r.DueDay,
            recurrence = r.Recurrence,
            type = NormalizeRecurringType(r.Type),
            startDate = r.StartDate,
            endDate = r.EndDate,
            notes = r.Notes,
            accountId = r.AccountId,
            accountName = r.Account != null ? r.Account.AccountName : "Unknown",
            categoryId = r.CategoryId,
            categoryName = r.Category != null ? r.Category.Name : "Unknown"
        }).ToList();

        return new { success = true, data = response };
    }

    // Add new recurring payment, with account and category given by name
    public async Task<object> AddAsync(JsonElement data)
    {
        // Extract account/category names from the JSON
        string? accountName = data.TryGetProperty("accountName", out var acctName) && acctName.ValueKind != JsonValueKind.Null
            ? acctName.GetString()
            : null;
        
        string? categoryName = data.TryGetProperty("categoryName", out var catName) && catName.ValueKind != JsonValueKind.Null
            ? catName.GetString()
            : null;

        // Lookup account ID by name
        int? accountId = null;
        // A name that is absent, JSON null or empty, or that matches no row, leaves the id null
        // instead of failing the add; when names repeat, the first row the query returns is used.
        if (!string.IsNullOrEmpty(accountName))
        {
            var account = await _db.Accounts.FirstOrDefaultAsync(a => a.AccountName == accountName);
            if (account != null) accountId = account.Id;
        }

        // Lookup category ID by name
        int? categoryId = null;
        if (!string.IsNullOrEmpty(categoryName))
        {
            var category = await _db.Categories.FirstOrDefaultAsync(c => c.Name == categoryName);
            if (category != null) categoryId = category.Id;
        }

        // GetProperty throws if "amount" is missing and GetDouble throws if it is not a number, so
        // neither case reaches the validation below.
        double amount = data.GetProperty("amount").GetDouble();
        // A non-null result is the ready-made error response and is returned unchanged, before
        // anything is saved.
        if (MoneyValidation.RequirePositiveAmount(amount, "Recurring payment amount") is { } amountError)
        {
            return amountError;
        }

        // "name" and "dueDay" are required here, since GetProperty throws without them; omitted
        // optional fields default to "UAH", "monthly" and "expense", or to null for the dates and
        // notes.
        var item = new RecurringPayment
        {
            Name = data.GetProperty("name").GetString()!,
            Amount = amount,
            Currency = data.TryGetProperty("currency", out var curr) ? curr.GetString()! : "UAH",
            DueDay = data.GetProperty("dueDay").GetInt32(),
            Recurrence = data.TryGetProperty("recurrence", out var rec) ? rec.GetString()! : "monthly",
            Type = data.TryGetProperty("type", out var type) ? NormalizeRecurringType(type.GetString()) : "expense",
            StartDate = data.TryGetProperty("startDate", out var start) ? start.GetString() : null,
            EndDate = data.TryGetProperty("endDate", out var end) ? end.GetString() : null,
            Notes = data.TryGetProperty("notes", out var notes) ? notes.GetString() : null,
            AccountId = accountId,
            CategoryId = categoryId
        };

        _db.RecurringPayments.Add(item);
        await _db.SaveChangesAsync();

        return new { success = true, message = "Recurring payment added." };
    }

    // Delete recurring payment
    public async Task<object> DeleteAsync(JsonElement data)
    {
        var id = data.GetProperty("id").GetInt32();
        // FindAsync looks the id up as the primary key; a missing row gives a failure object
        // rather than an exception.
        var item = await _db.RecurringPayments.FindAsync(id);

        if (item == null)
            return new { success = false, message = "Recurring payment not found." };

        _db.RecurringPayments.Remove(item);
        await _db.SaveChangesAsync();

        return new { success = true, message = $"Payment ID {id} deleted." };
    }

    // Get payments due now (today, or earlier this year for yearly payments)
    public async Task<object> GetDueAsync()
    {
        var today = _clock.Today;
        var payments = await _db.RecurringPayments.ToListAsync();

        var result = payments
            .Where(r =>
            {
                var occurrence = RecurringPaymentSchedule.GetCurrentPeriodOccurrence(r, today);
                if (occurrence is null)
                {
                    return false;
                }

                // For yearly payments any occurrence up to today counts, so one that fell on March
                // 5 is still due on June 1; every other recurrence is due only on the exact day.
                if (string.Equals(r.Recurrence, "yearly", StringComparison.OrdinalIgnoreCase))
                {
                    return occurrence.Value.Date <= today;
                }

                return occurrence.Value.Date == today;
            })
            .Select(r => new
            {
                id = r.Id,
                name = r.Name,
                amount = r.Amount,
                currency = r.Currency,
                dueDay = r.DueDay,
                recurrence = r.Recurrence,
                type = NormalizeRecurringType(r.Type),
                startDate = r.StartDate,
                endDate = r.EndDate,
                notes = r.Notes
            })
            .ToList();

        return new { success = true, data = result };
    }

    // Get upcoming payments (next 3 days)
    public async Task<object> GetUpcoming3DaysAsync()
    {
        var today = _clock.Today;
        // The window leaves out today, which GetDueAsync covers, and includes the third day: from
        // the 10th it keeps dates on the 11th, 12th and 13th.
        var limit = today.AddDays(3);

        var payments = await _db.RecurringPayments.ToListAsync();

        var result = payments
            .Where(r =>
            {
                var occurrence = RecurringPaymentSchedule.GetNextOccurrenceOnOrAfter(r, today);
                if (occurrence is null)
                {
                    return false;
                }

                return occurrence.Value.Date > today && occurrence.Value.Date <= limit;
            })
            .Select(r => new
            {
                id = r.Id,
                name = r.Name,
                amount = r.Amount,
                currency = r.Currency,
                dueDay = r.DueDay,
                recurrence = r.Recurrence,
                type = NormalizeRecurringType(r.Type),
                startDate = r.StartDate,
                endDate = r.EndDate,
                notes = r.Notes
            })
            .ToList();

        return new { success = true, data = result };
    }

    /// <summary>
    /// The value is trimmed and compared without regard to case, so " Income " becomes "income",
    /// while null or any other value becomes "expense".
    /// </summary>
    private static string NormalizeRecurringType(string? type)
    {
        return string.Equals(type?.Trim(), "income", StringComparison.OrdinalIgnoreCase)
            ? "income"
            : "expense";
    }
}

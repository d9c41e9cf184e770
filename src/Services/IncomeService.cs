/*
 * Handles income records over the database context, taking JSON input and returning anonymous
 * objects with an ok flag plus data, message or error instead of throwing on expected failures.
 * Two queries list incomes by date range or by month set, projecting source and account names. Add
 * and delete change the linked account's balance alongside the income row, and adding also creates
 * a missing source and counts description reuse.
 */
using System.Text.Json;
using Backend.Data;
using Backend.Models;
using Microsoft.EntityFrameworkCore;

namespace Backend.Services;

public class IncomeService
{
    private readonly AppDbContext _db;

    public IncomeService(AppDbContext db)
    {
        _db = db;
    }

    public async Task<object> GetForPeriodDatesAsync(JsonElement data)
    {
        var startDate = data.GetProperty("startDate").GetString();
        var endDate = data.GetProperty("endDate").GetString();

        // The range includes both ends and compares the stored Date strings ordinally, so it
        // relies on dates stored in a sortable text form such as year-month-day. Results are
        // newest first, with Id breaking ties on the same date.
        var incomes = await _db.Incomes
            .Include(i => i.Source)
            .Include(i => i.Account)
            .Where(i => string.Compare(i.Date, startDate) >= 0 && string.Compare(i.Date, endDate) <= 0)
            .OrderByDescending(i => i.Date)
            .ThenByDescending(i => i.Id)
            .Select(i => new { i.Id, i.Date, i.Amount, Source = i.Source.Name, AccountName = i.Account.AccountName, i.Description })
            .ToListAsync();

        return new { ok = true, data = incomes };
    }

    public async Task<object> GetForPeriodMonthsAsync(JsonElement data)
    {
        var months = data.GetProperty("months").EnumerateArray().Select(m => (month: m.GetProperty("month").GetInt32(), year: m.GetProperty("year").GetInt32())).ToList();
        
        // Every income is loaded and then filtered in memory, because each Date string is parsed
        // here. Rows whose Date fails to parse are dropped, and a row matches when its month and
        // year equal any requested pair.
        var incomes = (await _db.Incomes
            .Include(i => i.Source)
            .Include(i => i.Account)
            .ToListAsync())
            .Where(i => {
                if (!DateTime.TryParse(i.Date, out var dt)) return false;
                return months.Any(my => my.month == dt.Month && my.year == dt.Year);
            })
            .Select(i => new { i.Id, i.Date, i.Amount, Source = i.Source.Name, AccountName = i.Account.AccountName, i.Description })
            .ToList();
            
        return new { ok = true, data = incomes };
    }

    public async Task<object> AddAsync(JsonElement data)
    {
        var amount = data.GetProperty("amount").GetDouble();
        // Validation runs before any lookup, so a rejected amount returns the error object with
        // nothing written.
        var moneyError = MoneyValidation.RequirePositiveAmount(amount, "Income amount");
        if (moneyError != null) return moneyError;
        
        var sourceName = data.GetProperty("sourceName").GetString()!;
        var accountName = data.GetProperty("accountName").GetString()!;
        var dateStr = data.GetProperty("date").GetString()!;
        var description = data.TryGetProperty("description", out var descEl) ? descEl.GetString() : null;

        var source = await _db.IncomeSources.FirstOrDefaultAsync(s => s.Name == sourceName);
        // An unknown source name is created and saved at once so its Id exists for the income; it
        // stays saved even if the account lookup below returns an error.
        if (source == null)
        {
            source = new IncomeSource { Name = sourceName };
            _db.IncomeSources.Add(source);
            await _db.SaveChangesAsync();
        }

        var account = await _db.Accounts.FirstOrDefaultAsync(a => a.AccountName == accountName);
        if (account == null)
            return new { ok = false, error = $"Account '{accountName}' not found." };

        var income = new Income
        {
            Amount = amount,
            SourceId = source.Id,
            AccountId = account.Id,
            Date = dateStr,
            Description = description
        };

        // The income insert and the balance increase are committed together by the SaveChanges
        // call below.
        _db.Incomes.Add(income);

        // Update account balance
        account.Balance += amount;

        await _db.SaveChangesAsync();
        
        // Templates are keyed by text, the income context and source: a repeat bumps UsageCount
        // and refreshes LastUsedAt, while new text starts at 1, in a second save after the income
        // is stored.
        if (!string.IsNullOrWhiteSpace(description))
        {
            var template = await _db.DescriptionTemplates.FirstOrDefaultAsync(d => d.Text == description && d.Context == "income" && d.SourceId == source.Id);
            if (template != null)
            {
                template.UsageCount += 1;
                template.LastUsedAt = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
            }
            else
            {
                _db.DescriptionTemplates.Add(new DescriptionTemplate
                {
                    Text = description,
                    Context = "income",
                    SourceId = source.Id,
                    UsageCount = 1,
                    LastUsedAt = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")
                });
            }
            await _db.SaveChangesAsync();
        }

        return new { ok = true, message = $"Income of {amount} added and balance updated." };
    }

    public async Task<object> DeleteAsync(JsonElement data)
    {
        var id = data.GetProperty("id").GetInt32();
        var income = await _db.Incomes.FindAsync(id);
        if (income == null)
        {
            return new { ok = false, error = $"Income ID {id} not found." };
        }

        // If the account no longer exists, the income is removed without any balance change.
        var account = await _db.Accounts.FindAsync(income.AccountId);
        if (account != null)
        {
            // Reverting balance
            var newBalance = account.Balance - income.Amount;
            // Deletion is refused when the reversal would overdraw the account, e.g. balance 50
            // minus income 80 gives -30, which returns an error with nothing saved.
            if (newBalance < 0)
            {
                return new { ok = false, error = $"Cannot delete income ID {id} because it would result in a negative balance ({newBalance})." };
            }
            account.Balance = newBalance;
        }

        _db.Incomes.Remove(income);
        await _db.SaveChangesAsync();

        return new { ok = true, message = $"Income ID {id} deleted and balance updated." };
    }
}

/*
 * Records spending and refunds against accounts and reads them back as flat rows that carry
 * category and account names. Adding an expense or a refund changes the account balance in the
 * same save as the new transaction. Deleting a transaction adds its stored amount back to the
 * balance, which is why expenses are stored positive and refunds negative. Categories are created
 * on demand by name, and expense descriptions are counted as reusable templates after the expense
 * is saved. Every method returns an anonymous object with a success flag plus data or a message.
 */
using System.Text.Json;
using Backend.Data;
using Backend.Models;
using Microsoft.EntityFrameworkCore;

namespace Backend.Services
{
    public class TransactionService
    {
        private readonly AppDbContext _db;
        public TransactionService(AppDbContext db) => _db = db;

        // ── GetAll ─────────────────────────────────────────────────────────
        public async Task<object> GetAllAsync()
        {
            // Each row is projected to plain fields so the response carries names rather than
            // entity graphs; no ordering is applied here.
            var transactions = await _db.Transactions
                .Include(t => t.Category)   // eager-load Category
                .Include(t => t.Account)    // eager-load Account
                .Select(t => new
                {
                    t.Id,
                    t.Date,
                    t.Amount,
                    Category = t.Category.Name,
                    Account  = t.Account.AccountName,
                    t.Description,
                    t.Type
                })
                .ToListAsync();

            return new
            {
                success = true,
                data = transactions
            };
        }

        // ── GetForPeriodDates ──────────────────────────────────────────────────
        public async Task<object> GetForPeriodDatesAsync(JsonElement data)
        {
            string startDate = data.GetProperty("startDate").GetString();
            string endDate   = data.GetProperty("endDate"  ).GetString();

            // Dates are text, so the range test compares strings and both ends are inclusive; for
            // example, 2024-03-15 passes for startDate 2024-03-01 and endDate 2024-03-31. Newest
            // dates come first, and rows on the same date are ordered by descending Id.
            var transactions = await _db.Transactions
                .Include(t => t.Category)                        // eager-load
                .Include(t => t.Account)                         // eager-load
                .Where(t => string.Compare(t.Date, startDate) >= 0
                         && string.Compare(t.Date, endDate)   <= 0)
                .OrderByDescending(t => t.Date)
                .ThenByDescending(t => t.Id)
                .Select(t => new
                {
                    t.Id,
                    t.Date,
                    t.Amount,
                    Category = t.Category.Name,
                    Account  = t.Account.AccountName,
                    t.Description,
                    t.Type
                })
                .ToListAsync();

            return new { success = true, data = transactions };
        }

        public async Task<object> GetForPeriodMonthsAsync(JsonElement data)
        {
            // Each array element supplies a month and year pair, e.g. {"month":3,"year":2024}; a
            // missing property or a non-integer value throws here.
            var months = data.GetProperty("months").EnumerateArray()
                .Select(m => (
                    month: m.GetProperty("month").GetInt32(),
                    year:  m.GetProperty("year").GetInt32()
                ))
                .ToList();

            // Every transaction is loaded before filtering, because the month test needs each date
            // parsed into a DateTime.
            var transactions = await _db.Transactions
                .Include(t => t.Category)
                .Include(t => t.Account)
                .ToListAsync();

            // SQLite stores dates as TEXT — filter in memory after materialising
            var filtered = transactions
                .Where(t =>
                {
                    // Rows whose date text does not parse are dropped rather than failing the
                    // request; a parsed 2024-03-10 is kept only if the list contains month 3 of
                    // 2024.
                    if (!DateTime.TryParse(t.Date, out var dt)) return false;
                    return months.Any(m => m.month == dt.Month && m.year == dt.Year);
                })
                .Select(t => new
                {
                    t.Id,
                    t.Date,
                    t.Amount,
                    Category = t.Category.Name,
                    Account  = t.Account.AccountName,
                    t.Description,
                    t.Type
                })
                .ToList();

            return new { success = true, data = filtered };
        }

        public async Task<object> AddAsync(JsonElement data)
        {
            double amount = data.GetProperty("amount").GetDouble();

            // A non-null result is a ready-made failure response and is returned unchanged before
            // anything else is read or queried.
            var amountValidation = MoneyValidation.RequirePositiveAmount(amount, "Expense amount");
            if (amountValidation is not null)
                return amountValidation;

            string categoryName = data.GetProperty("categoryName").GetString();
            string accountName  = data.GetProperty("accountName" ).GetString();
            // Description is optional: when it is absent the value is null, which also skips
            // template tracking below.
            string? description = data.TryGetProperty("description", out var dEl)
                                  ? dEl.GetString() : null;
            string dateStr      = data.GetProperty("date").GetString();

            // Fetch the account first — we need it to both validate and debit
            var account = await _db.Accounts
                .FirstOrDefaultAsync(a => a.AccountName == accountName);

            if (account is null)
                return new { success = false, message = $"Account '{accountName}' does not exist." };

            // ── Overdraft guard ──────────────────────────────────────────────
            if (amount > account.Balance)
                return new { success = false, message = $"Insufficient funds: balance={account.Balance}, required={amount}" };

            // ── Find or create category ──────────────────────────────────────
            var category = await GetOrCreateCategoryAsync(categoryName);

            // The category is attached through the navigation property, so a newly created one is
            // inserted by the same save as the transaction.
            _db.Transactions.Add(new Transaction
            {
                Amount      = amount,
                Category    = category,
                AccountId   = account.Id,
                Description = description,
                Date        = dateStr,
                Type        = "expense"
            });

            // The debit is tracked on the account entity and persisted in the same
            // SaveChangesAsync as the transaction; an amount equal to the balance passes the guard
            // and leaves it at zero, e.g. 100 against 100.
            account.Balance -= amount;
            await _db.SaveChangesAsync();

            // Tracking runs only after the save, so category.Id holds the database key even for a
            // category created in this call; it performs a second, separate save.
            if (!string.IsNullOrWhiteSpace(description))
                await TrackDescriptionAsync(description, "expense", category.Id, null);

            return new { success = true, message = "Transaction added successfully" };
        }

        // ── Refund ───────────────────────────────────────────────────────────
        public async Task<object> AddRefundAsync(JsonElement data)
        {
            double amount      = data.GetProperty("amount"      ).GetDouble();

            var amountValidation = MoneyValidation.RequirePositiveAmount(amount, "Refund amount");
            if (amountValidation is not null)
                return amountValidation;

            string categoryName = data.GetProperty("categoryName").GetString();
            string accountName  = data.GetProperty("accountName" ).GetString();
            string? description = data.TryGetProperty("description", out var dEl)
                                  ? dEl.GetString() : null;
            string dateStr      = data.GetProperty("date").GetString();

            var account = await _db.Accounts
                .FirstOrDefaultAsync(a => a.AccountName == accountName);

            if (account is null)
                return new { success = false, message = $"Account '{accountName}' does not exist." };

            var category = await GetOrCreateCategoryAsync(categoryName);

            // The stored description always starts with Refund: null becomes "Refund -" after
            // trimming, "shoes" becomes "Refund - shoes", and "refund for shoes" is kept as given
            // because the prefix check ignores case.
            string refundDescription = description ?? "";
            if (!refundDescription.StartsWith("Refund", StringComparison.OrdinalIgnoreCase))
                refundDescription = ($"Refund - {refundDescription}").Trim();

            // Math.Abs makes the stored amount negative and the balance change positive whatever
            // sign the input had, which lets DeleteAsync reverse it by adding the stored amount.
            _db.Transactions.Add(new Transaction
            {
                Amount      = -Math.Abs(amount),  // negative = money going back
                Category    = category,
                AccountId   = account.Id,
                Description = refundDescription,
                Date        = dateStr,
                Type        = "refund"
            });

            account.Balance += Math.Abs(amount);  // credit back to account

            await _db.SaveChangesAsync();
            return new { success = true, message = "Refund added successfully" };
        }

        // ── Delete ────────────────────────────────────────────────────────────
        public async Task<object> DeleteAsync(JsonElement data)
        {
            int id = data.GetProperty("id").GetInt32();

            var tx = await _db.Transactions.FindAsync(id);
            if (tx is null)
                return new { success = false, message = $"Transaction ID {id} not found." };

            // Restore the balance before removing
            var account = await _db.Accounts.FindAsync(tx.AccountId);
            // Adding the stored amount undoes the original change: deleting a 50 expense raises
            // the balance by 50, and deleting a refund stored as -20 lowers it by 20. If the
            // account is not found, the transaction is still removed.
            if (account is not null)
                account.Balance += tx.Amount; // reverse the debit/credit

            _db.Transactions.Remove(tx);
            await _db.SaveChangesAsync();
            return new { success = true, message = $"Transaction ID {id} deleted and balance updated." };
        }

        // ── Helper ────────────────────────────────────────────────────────────
        private async Task<Category> GetOrCreateCategoryAsync(string categoryName)
        {
            // Categories are matched by exact name; an unknown name yields a new, unsaved Category
            // whose Id is assigned only when the caller saves.
            var category = await _db.Categories
                .FirstOrDefaultAsync(c => c.Name == categoryName);

            if (category is null)
            {
                category = new Category { Name = categoryName };
                _db.Categories.Add(category);
                // SaveChanges happens in the caller alongside the transaction — safe here
            }
            return category;
        }

        private async Task TrackDescriptionAsync(
            string text, string context, int? categoryId, int? sourceId)
        {
            // A template is identified by all four fields together, so the same text under another
            // context, category or source is counted separately.
            var existing = await _db.DescriptionTemplates
                .FirstOrDefaultAsync(d =>
                    d.Text       == text       &&
                    d.Context    == context    &&
                    d.CategoryId == categoryId &&
                    d.SourceId   == sourceId);

            if (existing is not null)
            {
                // Repeat use increments the count and stamps the current UTC time as sortable
                // text; a first use starts the count at 1.
                existing.UsageCount++;
                existing.LastUsedAt = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
            }
            else
            {
                _db.DescriptionTemplates.Add(new DescriptionTemplate
                {
                    Text       = text,
                    Context    = context,
                    CategoryId = categoryId,
                    SourceId   = sourceId,
                    UsageCount = 1,
                    LastUsedAt = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")
                });
            }

            await _db.SaveChangesAsync();
        }
    }
}

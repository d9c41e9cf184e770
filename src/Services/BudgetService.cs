/*
 * Reads and changes monthly budgets, with their planned incomes and planned expenses, through one
 * AppDbContext supplied by the caller. Each public method except GetAllAsync takes a JsonElement
 * request and pulls its fields by exact property name. Each returns an anonymous object with
 * success true plus data or a message, or success false plus an error. Planned incomes and
 * expenses are attached to a budget by id and point at an income source or category found by name.
 * Every write is saved at once with SaveChangesAsync.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Backend.Data;
using Backend.Models;
using Microsoft.EntityFrameworkCore;

namespace Backend.Services
{
    public class BudgetService
    {
        private readonly AppDbContext _db;

        public BudgetService(AppDbContext db) { _db = db; }

        public async Task<object> GetAllAsync()
        {
            var rows = await _db.Budgets
                .Select(b => new { b.Id, b.Month, b.Year, b.Description, b.Currency })
                .ToListAsync();
            return new { success = true, data = rows };
        }

        public async Task<object> GetForPeriodAsync(JsonElement data)
        {
            // Expects months as an array of objects with integer month and year fields; a missing
            // property or a non-integer value throws instead of producing an error result. An
            // empty array yields no rows.
            var months = data.GetProperty("months").EnumerateArray()
                .Select(m => (month: m.GetProperty("month").GetInt32(), year: m.GetProperty("year").GetInt32()))
                .ToList();

            // All budgets are loaded and then matched in memory against each month and year pair.
            // A budget is kept only when both numbers match the same entry, so month 3 of one year
            // does not match a request for month 3 of another year.
            var rows = (await _db.Budgets.ToListAsync())
                .Where(b => months.Any(my => my.month == b.Month && my.year == b.Year))
                .Select(b => new { b.Id, b.Month, b.Year, b.Description, b.Currency })
                .ToList();

            return new { success = true, data = rows };
        }

        public async Task<object> CreateAsync(JsonElement data)
        {
            int month = data.GetProperty("month").GetInt32();
            int year = data.GetProperty("year").GetInt32();

            // Only one budget may exist per month and year; a duplicate returns an error object
            // instead of adding a row.
            if (await _db.Budgets.AnyAsync(b => b.Month == month && b.Year == year))
                return new { success = false, error = $"Budget for {month}/{year} already exists." };

            // Description and currency are optional. An absent currency becomes "UAH", while one
            // sent as JSON null is stored as null because GetString returns null for it. CreatedAt
            // is stored as UTC text.
            var budget = new Budget
            {
                Month = month,
                Year = year,
                Description = data.TryGetProperty("description", out var d) ? d.GetString() : null,
                Currency = data.TryGetProperty("currency", out var c) ? c.GetString() : "UAH",
                CreatedAt = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")
            };
            _db.Budgets.Add(budget);
            await _db.SaveChangesAsync();
            // budget.Id holds the generated key here because SaveChangesAsync has already written
            // the row.
            return new { success = true, message = "Budget created.", data = new { id = budget.Id } };
        }

        public async Task<object> DeleteAsync(JsonElement data)
        {
            int id = data.GetProperty("id").GetInt32();
            // FindAsync looks the budget up by primary key; an unknown id returns an error object
            // rather than throwing.
            var budget = await _db.Budgets.FindAsync(id);
            if (budget == null) return new { success = false, error = "Budget not found." };
            _db.Budgets.Remove(budget);
            await _db.SaveChangesAsync();
            return new { success = true, message = "Budget deleted." };
        }

        public async Task<object> GetIncomesAsync(JsonElement data)
        {
            int budgetId = data.GetProperty("budgetId").GetInt32();
            // The inner join drops any planned income whose source id has no matching income
            // source row, and it replaces the source id with the source's name.
            var rows = await _db.BudgetIncomes
                .Where(bi => bi.BudgetId == budgetId)
                .Join(_db.IncomeSources,
                    bi => bi.PlannedIncomeId,
                    s => s.Id,
                    (bi, s) => new { bi.Id, SourceName = s.Name, bi.PlannedIncomeAmount })
                .ToListAsync();
            return new { success = true, data = rows };
        }

        public async Task<object> AddPlannedIncomeAsync(JsonElement data)
        {
            int budgetId = data.GetProperty("budgetId").GetInt32();
            string sourceName = data.GetProperty("incomeSourceName").GetString()!;
            double amount = data.GetProperty("amount").GetDouble();
            // The amount is validated before the source lookup, so an amount that fails validation
            // reports its error even when the source name is also unknown.
            var amountError = MoneyValidation.RequirePositiveAmount(amount, "Planned income amount");
            if (amountError != null) return amountError;

            // The source is matched by exact name; if several sources share that name, the first
            // row returned is used.
            var source = await _db.IncomeSources.FirstOrDefaultAsync(s => s.Name == sourceName);
            if (source == null) return new { success = false, error = $"Income source '{sourceName}' not found." };

            _db.BudgetIncomes.Add(new BudgetIncome
            {
                BudgetId = budgetId,
                PlannedIncomeId = source.Id,
                PlannedIncomeAmount = amount
            });
            await _db.SaveChangesAsync();
            return new { success = true, message = "Planned income added." };
        }

        public async Task<object> DeletePlannedIncomeAsync(JsonElement data)
        {
            int id = data.GetProperty("id").GetInt32();
            var income = await _db.BudgetIncomes.FindAsync(id);
            if (income == null) return new { success = false, error = "Planned income not found." };
            _db.BudgetIncomes.Remove(income);
            await _db.SaveChangesAsync();
            return new { success = true, message = "Planned income deleted." };
        }

        // ---- Planned Expenses ----

        public async Task<object> GetExpensesAsync(JsonElement data)
        {
            int budgetId = data.GetProperty("budgetId").GetInt32();
            // Uses the same inner-join shape as GetIncomesAsync, with categories supplying the
            // names for planned expenses.
            var rows = await _db.BudgetExpenses
                .Where(be => be.BudgetId == budgetId)
                .Join(_db.Categories,
                    be => be.PlannedExpensesCategoryId,
                    c => c.Id,
                    (be, c) => new { be.Id, CategoryName = c.Name, be.PlannedExpensesAmount })
                .ToListAsync();
            return new { success = true, data = rows };
        }

        public async Task<object> AddPlannedExpenseAsync(JsonElement data)
        {
            int budgetId = data.GetProperty("budgetId").GetInt32();
            string categoryName = data.GetProperty("expenseCategory").GetString()!;
            double amount = data.GetProperty("amount").GetDouble();
            var amountError = MoneyValidation.RequirePositiveAmount(amount, "Planned expense amount");
            if (amountError != null) return amountError;

            // The category is resolved by exact name, as income sources are; an unknown name
            // returns an error object and nothing is added.
            var cat = await _db.Categories.FirstOrDefaultAsync(c => c.Name == categoryName);
            if (cat == null) return new { success = false, error = $"Category '{categoryName}' not found." };

            _db.BudgetExpenses.Add(new BudgetExpense
            {
                BudgetId = budgetId,
                PlannedExpensesCategoryId = cat.Id,
                PlannedExpensesAmount = amount
            });
            await _db.SaveChangesAsync();
            return new { success = true, message = "Planned expense added." };
        }

        public async Task<object> DeletePlannedExpenseAsync(JsonElement data)
        {
            int id = data.GetProperty("id").GetInt32();
            var expense = await _db.BudgetExpenses.FindAsync(id);
            if (expense == null) return new { success = false, error = "Planned expense not found." };
            _db.BudgetExpenses.Remove(expense);
            await _db.SaveChangesAsync();
            return new { success = true, message = "Planned expense deleted." };
        }
    }
}

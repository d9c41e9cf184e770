/*
 * Builds read-only report payloads for a personal-finance backend from the EF Core context. Each
 * public method queries the database and then aggregates in memory with LINQ, returning an
 * anonymous object of the form { success = true, data = ... } for the caller to serialize. Dates
 * are stored as text and compared as text, which keeps chronological order only while values use
 * the yyyy-MM-dd layout the bounds here are built in. Methods that depend on the current day read
 * it from the injected IClock, while the others take their year, account or date range from a
 * JsonElement request. No state is kept between calls beyond the context and the clock.
 */
using System.Text.Json;
using Backend.Data;
using Backend.Infrastructure;
using Backend.Models;
using Microsoft.EntityFrameworkCore;

namespace Backend.Services;

/// <summary>
/// Every method here is independent, and none of them writes to the database, so they can be called
/// in any order.
/// </summary>
public class ReportService
{
    /// <summary>
    /// Shared by every method. Each call issues its own queries, so results reflect whatever the
    /// context sees at that moment.
    /// </summary>
    private readonly AppDbContext _db;
    /// <summary>
    /// The only source of "today" for the dashboard and the loan-payment lookups, so supplying a
    /// fixed clock makes those results reproducible.
    /// </summary>
    private readonly IClock _clock;

    /// <summary>
    /// Passing no clock falls back to SystemClock.Instance, so callers that don't care about time
    /// can use the one-argument form.
    /// </summary>
    public ReportService(AppDbContext db, IClock? clock = null)
    {
        _db = db;
        _clock = clock ?? SystemClock.Instance;
    }

    /// <summary>
    /// Gathers current-month incomes, transactions, budget, upcoming payments, active accounts,
    /// loans and recent operations, then shapes them into one nested dashboard object. Month
    /// boundaries come from the clock, so the same data gives different figures on different days.
    /// </summary>
    public async Task<object> GetDashboardDataAsync()
    {
        var today = _clock.Today;
        // The month end is the day before the next month's first day, so it adapts to 28, 29, 30
        // or 31-day months without a lookup table.
        var monthStart = new DateTime(today.Year, today.Month, 1);
        var nextMonthStart = monthStart.AddMonths(1);
        var monthEnd = nextMonthStart.AddDays(-1);
        // These inclusive text bounds cover exactly the current month, for example "…-01" to
        // "…-30" in a 30-day month.
        var startDate = monthStart.ToString("yyyy-MM-dd");
        var endDate = monthEnd.ToString("yyyy-MM-dd");

        // Only active accounts are kept. This list feeds both the per-currency totals and the
        // account list, so inactive balances appear in neither.
        var accounts = await _db.Accounts
            .Where(a => a.IsActive)
            .OrderBy(a => a.Currency)
            .ThenBy(a => a.AccountName)
            .ToListAsync();

        var currentMonthIncomes = await _db.Incomes
            .Include(i => i.Source)
            .Include(i => i.Account)
            .Where(i => String.Compare(i.Date, startDate) >= 0 && String.Compare(i.Date, endDate) <= 0)
            .ToListAsync();

        var currentMonthTransactions = await _db.Transactions
            .Include(t => t.Category)
            .Include(t => t.Account)
            .Where(t => String.Compare(t.Date, startDate) >= 0 && String.Compare(t.Date, endDate) <= 0)
            .ToListAsync();

        // A loan counts as active while anything is still outstanding. Earliest due date comes
        // first, and loans sharing a due date are ordered by name.
        var activeLoans = await _db.Loans
            .Where(l => l.OutstandingAmount > 0)
            .OrderBy(l => l.DueDate)
            .ThenBy(l => l.LoanName)
            .ToListAsync();

        // If several budgets exist for the same month and year, the one with the highest Id is
        // used.
        var currentBudget = await _db.Budgets
            .Where(b => b.Month == today.Month && b.Year == today.Year)
            .OrderByDescending(b => b.Id)
            .FirstOrDefaultAsync();

        // This stays 0 when there is no budget, which later makes the usage percentage null.
        var plannedExpensesTotal = 0d;
        if (currentBudget != null)
        {
            plannedExpensesTotal = await _db.BudgetExpenses
                .Where(be => be.BudgetId == currentBudget.Id)
                .SumAsync(be => be.PlannedExpensesAmount);
        }

        // All recurring payments are loaded because their next due date is computed in memory by
        // RecurringPaymentSchedule, not stored.
        var recurringPayments = await _db.RecurringPayments.ToListAsync();
        // Loan instalments due from today through month end, limited to loans that still owe
        // money. Past-due instalments earlier this month are not included.
        var loanSchedules = await _db.LoanPaymentSchedules
            .Include(p => p.Loan)
            .Where(p => String.Compare(p.DueDate, today.ToString("yyyy-MM-dd")) >= 0
                && String.Compare(p.DueDate, endDate) <= 0
                && p.Loan.OutstandingAmount > 0)
            .ToListAsync();

        // The ten newest incomes of any month, newest date first and higher Id first within a
        // date. The merge in latestOperations keeps only 8 rows.
        var latestIncomes = await _db.Incomes
            .Include(i => i.Source)
            .Include(i => i.Account)
            .OrderByDescending(i => i.Date)
            .ThenByDescending(i => i.Id)
            .Take(10)
            .ToListAsync();

        // The same window as for incomes, taken from transactions. It includes refunds, which
        // latestOperations labels using the Type field.
        var latestTransactions = await _db.Transactions
            .Include(t => t.Category)
            .Include(t => t.Account)
            .OrderByDescending(t => t.Date)
            .ThenByDescending(t => t.Id)
            .Take(10)
            .ToListAsync();

        // Balances are summed within a currency and never across currencies. The largest total
        // comes first, with ties broken by currency code.
        var accountsByCurrency = accounts
            .GroupBy(a => a.Currency)
            .Select(g => new
            {
                currency = g.Key,
                total = Math.Round(g.Sum(a => a.Balance), 2),
                accountsCount = g.Count()
            })
            .OrderByDescending(g => g.total)
            .ThenBy(g => g.currency)
            .ToList();

        // Both totals sum every loaded row, including those whose Date fails to parse and so is
        // missing from the daily series.
        var incomesTotal = currentMonthIncomes.Sum(i => i.Amount);
        // Transaction amounts are summed as stored, so a negative amount lowers the month's
        // expense total.
        var expensesTotal = currentMonthTransactions.Sum(t => t.Amount);
        var resultTotal = incomesTotal - expensesTotal;
        // The rate is (income − expenses) / income as a whole percent: 2000 income and 1500
        // expenses give 25, and 2000 against 2500 gives −25. It is null when there is no income,
        // avoiding a division by zero.
        var savingsRate = incomesTotal > 0
            ? Math.Round(((incomesTotal - expensesTotal) / incomesTotal) * 100, 0)
            : (double?)null;

        // Rows whose Date text cannot be parsed are dropped before grouping, so the Parse call in
        // the key selector does not throw.
        var incomeByDay = currentMonthIncomes
            .Where(i => DateTime.TryParse(i.Date, out _))
            .GroupBy(i => DateTime.Parse(i.Date).Day)
            .ToDictionary(g => g.Key, g => g.Sum(i => i.Amount));

        var expenseByDay = currentMonthTransactions
            .Where(t => DateTime.TryParse(t.Date, out _))
            .GroupBy(t => DateTime.Parse(t.Date).Day)
            .ToDictionary(g => g.Key, g => g.Sum(t => t.Amount));

        // This series has one entry per calendar day, 1 to monthEnd.Day, with zero-padded labels
        // "01", "02", and so on. Days with no rows get 0 from GetValueOrDefault, so a 30-day month
        // always yields 30 points.
        var monthlyDailySeries = Enumerable.Range(1, monthEnd.Day)
            .Select(day => new
            {
                day = day.ToString("D2"),
                incomes = Math.Round(incomeByDay.GetValueOrDefault(day, 0), 2),
                expenses = Math.Round(expenseByDay.GetValueOrDefault(day, 0), 2)
            })
            .ToList();

        // Expenses are grouped by category name, so two categories with the same name merge into
        // one. Groups that net to 0 or below, such as all-refund categories, are removed before
        // the top 7 are taken.
        var expenseByCategory = currentMonthTransactions
            .GroupBy(t => t.Category.Name)
            .Select(g => new
            {
                name = g.Key,
                value = Math.Round(g.Sum(t => t.Amount), 2)
            })
            .Where(g => g.value > 0)
            .OrderByDescending(g => g.value)
            .Take(7)
            .ToList();

        // Usage is actual over planned as a whole percent: 850 spent against 1000 planned gives
        // 85. It is null both without a budget and with a budget whose planned lines sum to 0.
        var budgetUsagePercentage = currentBudget != null && plannedExpensesTotal > 0
            ? Math.Round((expensesTotal / plannedExpensesTotal) * 100, 0)
            : (double?)null;

        string budgetHealthStatus;
        // The statuses are "no-budget" with no budget row, and "on-track" when a budget exists but
        // has no planned amount to measure against.
        if (currentBudget == null)
        {
            budgetHealthStatus = "no-budget";
        }
        else if (budgetUsagePercentage == null)
        {
            budgetHealthStatus = "on-track";
        }
        else
        {
            // These thresholds apply to the already rounded value: below 80 is on-track, 80 to 100
            // inclusive is caution, and above 100 is over-budget. For example, 79.6 rounds to 80
            // and so reads as caution.
            budgetHealthStatus = budgetUsagePercentage switch
            {
                < 80 => "on-track",
                <= 100 => "caution",
                _ => "over-budget"
            };
        }

        // This projection is lazy and only runs when the final upcomingPayments list is
        // materialized in the response. Payments with no next occurrence, or one past month end,
        // become null and are filtered out.
        var upcomingPayments = recurringPayments
            .Select(payment =>
            {
                var dueDate = RecurringPaymentSchedule.GetNextOccurrenceOnOrAfter(payment, today);
                // This guards against a computed occurrence earlier than today, although the call
                // asks for one on or after today.
                if (dueDate == null || dueDate.Value.Date < today)
                {
                    return null;
                }

                // Payments due after the last day of the current month are excluded, even if the
                // next day is tomorrow.
                if (dueDate.Value.Date > monthEnd.Date)
                {
                    return null;
                }

                // Property names, types and order match the loan projection below, so C# treats
                // both as the same anonymous type, which lets them be concatenated.
                return new
                {
                    id = payment.Id,
                    name = payment.Name,
                    amount = Math.Round(payment.Amount, 2),
                    currency = payment.Currency,
                    dueDate = dueDate.Value.ToString("yyyy-MM-dd"),
                    type = "recurring",
                    notes = payment.Notes ?? string.Empty
                };
            })
            .Where(payment => payment != null)
            .Select(payment => payment!);

        // The due date is passed through as stored text, so sorting the merged list compares text
        // against the yyyy-MM-dd strings made above.
        var upcomingLoanPayments = loanSchedules.Select(schedule => new
        {
            id = schedule.Id,
            name = schedule.Loan.LoanName,
            amount = Math.Round(schedule.AmountDue, 2),
            currency = schedule.Loan.Currency,
            dueDate = schedule.DueDate,
            type = "loan",
            notes = $"Loan payment for {schedule.Loan.LoanName}"
        });

        // Ids are prefixed with the row kind so an income and a transaction sharing a numeric Id
        // stay distinct. Transaction amounts are made positive, which leaves the kind field to
        // carry direction.
        var latestOperations = latestIncomes
            .Select(income => new
            {
                id = $"income-{income.Id}",
                date = income.Date,
                kind = "income",
                category = income.Source.Name,
                amount = Math.Round(income.Amount, 2),
                currency = income.Account.Currency,
                accountName = income.Account.AccountName,
                notes = income.Description
            })
            .Concat(latestTransactions.Select(transaction => new
            {
                id = $"transaction-{transaction.Id}",
                date = transaction.Date,
                kind = transaction.Type == "refund" ? "refund" : "expense",
                category = transaction.Category.Name,
                amount = Math.Round(Math.Abs(transaction.Amount), 2),
                currency = transaction.Account.Currency,
                accountName = transaction.Account.AccountName,
                notes = transaction.Description
            }))
            .OrderByDescending(item => item.date)
            .ThenByDescending(item => item.id)
            .Take(8)
            .ToList();

        // The numeric totals are rounded to 2 decimals only at output, so savingsRate and usage
        // are computed from unrounded sums.
        return new
        {
            success = true,
            data = new
            {
                refreshedAt = today.ToString("yyyy-MM-dd"),
                accountsByCurrency,
                currentMonth = new
                {
                    incomesTotal = Math.Round(incomesTotal, 2),
                    expensesTotal = Math.Round(expensesTotal, 2),
                    resultTotal = Math.Round(resultTotal, 2),
                    savingsRate
                },
                accounts = accounts.Select(account => new
                {
                    id = account.Id,
                    name = account.AccountName,
                    balance = Math.Round(account.Balance, 2),
                    currency = account.Currency,
                    initialBalance = Math.Round(account.InitialBalance, 2),
                    isActive = account.IsActive
                }),
                budgetHealth = new
                {
                    hasBudget = currentBudget != null,
                    budgetId = currentBudget?.Id,
                    currency = currentBudget?.Currency,
                    planned = Math.Round(plannedExpensesTotal, 2),
                    actual = Math.Round(expensesTotal, 2),
                    usagePercentage = budgetUsagePercentage,
                    status = budgetHealthStatus
                },
                monthlyDailySeries,
                expenseByCategory,
                upcomingPayments = upcomingPayments
                    .Concat(upcomingLoanPayments)
                    .OrderBy(item => item.dueDate)
                    .ThenBy(item => item.name)
                    .Take(8)
                    .ToList(),
                loansDueSoon = activeLoans.Select(loan => new
                {
                    id = loan.Id,
                    name = loan.LoanName,
                    loanAmount = loan.LoanAmount,
                    outstandingAmount = loan.OutstandingAmount,
                    interestRate = loan.InterestRate,
                    currency = loan.Currency,
                    dueDate = loan.DueDate
                }),
                latestOperations
            }
        };
    }

    /// <summary>
    /// Expects a JSON object with an integer "year", and GetProperty throws if it is absent. The
    /// result has twelve entries, one per month, each holding planned and actual incomes and
    /// expenses keyed by source or category name.
    /// </summary>
    public async Task<object> CompareBudgetVsFactAsync(JsonElement data)
    {
        var year = data.GetProperty("year").GetInt32();
        var monthlyData = new List<object>();

        const int monthCount = 12;
        // Each pass reloads the year's budgets, planned lines, incomes and transactions, and then
        // keeps only what belongs to month m.
        for (int m = 1; m <= monthCount; m++)
        {
            var matchingBudgets = await _db.Budgets
                .Where(b => b.Year == year)
                .ToListAsync();
            
            // This is null when month m has no budget. The filters further down then compare
            // BudgetId with null, match nothing, and yield empty planned dictionaries.
            var budget = matchingBudgets.FirstOrDefault(b => b.Month == m);
            // These ids cover every budget of the year, not just month m. The per-month narrowing
            // happens when plannedIncByCat and plannedExpByCat are built.
            var budgetIds = matchingBudgets.Select(b => b.Id).ToList();

            // Get planned income per category
            var plannedIncomesQuery = _db.BudgetIncomes
                .Where(bi => budgetIds.Contains(bi.BudgetId))
                .Join(_db.IncomeSources, bi => bi.PlannedIncomeId, s => s.Id, (bi, s) => new { bi.BudgetId, CategoryName = s.Name, bi.PlannedIncomeAmount });

            // The join is an inner join, so planned lines whose source or category row is missing
            // are dropped.
            var plannedIncomes = await plannedIncomesQuery.ToListAsync();

            // Get planned expenses per category
            var plannedExpensesQuery = _db.BudgetExpenses
                .Where(be => budgetIds.Contains(be.BudgetId))
                .Join(_db.Categories, be => be.PlannedExpensesCategoryId, c => c.Id, (be, c) => new { be.BudgetId, CategoryName = c.Name, be.PlannedExpensesAmount });

            var plannedExpenses = await plannedExpensesQuery.ToListAsync();

            // Both custom formats fix the day, so these evaluate to "{year}-01-01" and
            // "{year}-12-31", bounding the whole year.
            var startDate = new DateTime(year, 1, 1).ToString("yyyy-MM-01");
            var endDate = new DateTime(year, 12, 31).ToString("yyyy-MM-31");

            // Get factual incomes
            var factualIncomes = await _db.Incomes
                .Include(i => i.Source)
                .Where(i => String.Compare(i.Date, startDate) >= 0
                    && String.Compare(i.Date, endDate) <= 0)
                .ToListAsync();

            // Get factual expenses
            var factualExpenses = await _db.Transactions
                .Include(t => t.Category)
                .Where(t => String.Compare(t.Date, startDate) >= 0
                    && String.Compare(t.Date, endDate) <= 0)
                .ToListAsync();

            // Calculate monthly totals and category distributions
            var plannedIncByCat = plannedIncomes.Where(x => x.BudgetId == budget?.Id);
            // Planned amounts are then summed per category name, so two lines pointing at
            // same-named categories add together.
            var plannedExpByCat = plannedExpenses.Where(x => x.BudgetId == budget?.Id);

            var plannedIncomesByCategory = plannedIncByCat.GroupBy(x => x.CategoryName)
                .ToDictionary(g => g.Key, g => g.Sum(x => x.PlannedIncomeAmount));
            var plannedExpensesByCategory = plannedExpByCat.GroupBy(x => x.CategoryName)
                .ToDictionary(g => g.Key, g => g.Sum(x => x.PlannedExpensesAmount));

            // Month and year are checked on the parsed date, so rows whose text does not parse are
            // left out of every month.
            var actualIncome = factualIncomes
                .Where(i => DateTime.TryParse(i.Date, out var d) && d.Month == m && d.Year == year)
                .GroupBy(i => i.Source.Name)
                .ToDictionary(g => g.Key, g => g.Sum(i => i.Amount));

            var actualExpenses = factualExpenses
                .Where(t => DateTime.TryParse(t.Date, out var d) && d.Month == m && d.Year == year)
                .GroupBy(t => t.Category.Name)
                .ToDictionary(g => g.Key, g => g.Sum(t => t.Amount));

            // The month name is taken from a fixed English list indexed by m − 1.
            monthlyData.Add(new
            {
                month = m,
                monthName = new[] { "January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December" }[m - 1],
                plannedIncomesByCategory,
                factIncomesByCategory = actualIncome,
                plannedExpensesByCategory,
                factExpensesByCategory = actualExpenses
            });
        }

        return new { success = true, data = monthlyData };
    }

    /// <summary>
    /// Expects "startDate" and "endDate" strings, compared as text against stored dates. All rows
    /// of five tables are loaded, and each account's figures are computed in memory.
    /// </summary>
    public async Task<object> GetAccountTurnoverAsync(JsonElement data)
    {
        var startDate = data.GetProperty("startDate").GetString();
        var endDate = data.GetProperty("endDate").GetString();

        // Get all accounts
        var accounts = await _db.Accounts.ToListAsync();

        // Get all incomes
        var allIncomes = await _db.Incomes.ToListAsync();
        
        // Get all transactions
        var allTransactions = await _db.Transactions.ToListAsync();

        // Get all transfers
        var allTransfers = await _db.Transfers.ToListAsync();

        // Get all loan payments
        var allLoanPayments = await _db.LoanPayments.ToListAsync();

        // The list is typed dynamic so it can hold the anonymous rows built below.
        var report = new List<dynamic>();

        // Process each account
        foreach (var acc in accounts)
        {
            // Calculate opening balance
            double openingBalance = acc.InitialBalance;
            
            // Add incomes before start date
            openingBalance += allIncomes
                .Where(i => i.AccountId == acc.Id && String.Compare(i.Date, startDate) < 0)
                .Sum(i => i.Amount);
            
            // Add transfers in before start date
            openingBalance += allTransfers
                .Where(t => t.ToAccountId == acc.Id && String.Compare(t.Date, startDate) < 0)
                .Sum(t => t.ConvertedAmount ?? t.Amount);
            
            // Subtract expenses before start date
            openingBalance -= allTransactions
                .Where(t => t.AccountId == acc.Id && String.Compare(t.Date, startDate) < 0)
                .Sum(t => t.Amount);
            
            // Subtract transfers out before start date
            openingBalance -= allTransfers
                .Where(t => t.FromAccountId == acc.Id && String.Compare(t.Date, startDate) < 0)
                .Sum(t => t.Amount);
            
            // Subtract loan payments before start date
            openingBalance -= allLoanPayments
                .Where(p => p.AccountId == acc.Id && String.Compare(p.PaymentDate, startDate) < 0)
                .Sum(p => p.PaymentAmount);

            // Calculate incomes in period (debit)
            var debit = allIncomes
                .Where(i => i.AccountId == acc.Id 
                    && String.Compare(i.Date, startDate) >= 0 
                    && String.Compare(i.Date, endDate) <= 0)
                .Sum(i => i.Amount);
            
            // Add transfers in during period
            debit += allTransfers
                .Where(t => t.ToAccountId == acc.Id 
                    && String.Compare(t.Date, startDate) >= 0 
                    && String.Compare(t.Date, endDate) <= 0)
                .Sum(t => t.ConvertedAmount ?? t.Amount);

            // Calculate expenses in period (credit)
            var credit = allTransactions
                .Where(t => t.AccountId == acc.Id 
                    && String.Compare(t.Date, startDate) >= 0 
                    && String.Compare(t.Date, endDate) <= 0)
                .Sum(t => t.Amount);
            
            // Add transfers out during period
            credit += allTransfers
                .Where(t => t.FromAccountId == acc.Id 
                    && String.Compare(t.Date, startDate) >= 0 
                    && String.Compare(t.Date, endDate) <= 0)
                .Sum(t => t.Amount);
            
            // Add loan payments during period
            credit += allLoanPayments
                .Where(p => p.AccountId == acc.Id 
                    && String.Compare(p.PaymentDate, startDate) >= 0 
                    && String.Compare(p.PaymentDate, endDate) <= 0)
                .Sum(p => p.PaymentAmount);

            // Closing follows from opening and the period totals: 1300 + 400 − 250 = 1450.
            var closingBalance = openingBalance + debit - credit;

            // Math.Round without digits rounds to whole units, using the default midpoint-to-even
            // rule, so 2.5 becomes 2 and 3.5 becomes 4.
            report.Add(new
            {
                accountId = acc.Id,
                accountName = acc.AccountName,
                currency = acc.Currency,
                openingBalance = Math.Round(openingBalance),
                debit = Math.Round(debit),
                credit = Math.Round(credit),
                closingBalance = Math.Round(closingBalance)
            });
        }

        return new { success = true, data = report };
    }

    /// <summary>
    /// Expects "accountId", "startDate" and "endDate". It lists one account's movements in the
    /// range with signed amounts, positive into the account and negative out. Rows are grouped by
    /// kind in append order, not sorted by date.
    /// </summary>
    public async Task<object> GetAccountStatementAsync(JsonElement data)
    {
        var accId = data.GetProperty("accountId").GetInt32();
        var startDate = data.GetProperty("startDate").GetString();
        var endDate = data.GetProperty("endDate").GetString();

        var operations = new List<dynamic>();

        // Incomes (debit)
        var incomes = await _db.Incomes
            .Include(i => i.Source)
            .Where(i => i.AccountId == accId 
                && String.Compare(i.Date, startDate) >= 0 
                && String.Compare(i.Date, endDate) <= 0)
            .ToListAsync();
        
        // Each income note is the income source name.
        operations.AddRange(incomes.Select(i => new
        {
            date = i.Date,
            type = "Income",
            amount = i.Amount,
            note = i.Source.Name
        }));

        // Transactions (credit)
        var transactions = await _db.Transactions
            .Include(t => t.Category)
            .Where(t => t.AccountId == accId 
                && String.Compare(t.Date, startDate) >= 0 
                && String.Compare(t.Date, endDate) <= 0)
            .ToListAsync();
        
        // The stored sign is flipped, so an expense shows as negative. A negative stored amount is
        // labelled "Refund" and shows as positive.
        operations.AddRange(transactions.Select(t => new
        {
            date = t.Date,
            type = t.Amount < 0 ? "Refund" : "Expense",
            amount = -t.Amount,
            note = t.Category.Name + (string.IsNullOrEmpty(t.Description) ? "" : " " + t.Description)
        }));

        // Transfers out (credit)
        var transfersOut = await _db.Transfers
            .Include(t => t.ToAccount)
            .Where(t => t.FromAccountId == accId 
                && String.Compare(t.Date, startDate) >= 0 
                && String.Compare(t.Date, endDate) <= 0)
            .ToListAsync();
        
        // The amount sent is shown negated, in this account's currency. The note adds the
        // converted amount and rate only when the rate is not 1.
        operations.AddRange(transfersOut.Select(t => new
        {
            date = t.Date,
            type = "Transfer Out",
            amount = -t.Amount,
            note = "To " + t.ToAccount.AccountName + (t.ConversionRate != 1 ? $" (converted to {t.ConvertedAmount}, rate {t.ConversionRate})" : "")
        }));

        // Transfers in (debit)
        var transfersIn = await _db.Transfers
            .Include(t => t.FromAccount)
            .Where(t => t.ToAccountId == accId 
                && String.Compare(t.Date, startDate) >= 0 
                && String.Compare(t.Date, endDate) <= 0)
            .ToListAsync();
        
        // Incoming transfers show the converted amount when present, falling back to the amount
        // sent, matching the turnover report.
        operations.AddRange(transfersIn.Select(t => new
        {
            date = t.Date,
            type = "Transfer In",
            amount = t.ConvertedAmount ?? t.Amount,
            note = "From " + t.FromAccount.AccountName + (t.ConversionRate != 1 ? $" (converted from {t.Amount}, rate {t.ConversionRate})" : "")
        }));

        // Loan payments (credit)
        var loanPayments = await _db.LoanPayments
            .Include(p => p.Loan)
            .Where(p => p.AccountId == accId 
                && String.Compare(p.PaymentDate, startDate) >= 0 
                && String.Compare(p.PaymentDate, endDate) <= 0)
            .ToListAsync();
        
        // Loan payments are always outflows, so the payment amount is negated.
        operations.AddRange(loanPayments.Select(p => new
        {
            date = p.PaymentDate,
            type = "Loan Payment",
            amount = -p.PaymentAmount,
            note = p.Loan.LoanName + " repayment"
        }));

        // The operations come back unsorted, so any date ordering is left to the consumer.
        return new { success = true, data = operations };
    }

    /// <summary>
    /// Expects "accountId", "startDate" and "endDate". For each other account that exchanged
    /// transfers with this one in the range, it reports the total sent, the total received and
    /// their difference.
    /// </summary>
    public async Task<object> GetInteraccountTurnoverAsync(JsonElement data)
    {
        var accId = data.GetProperty("accountId").GetInt32();
        var startDate = data.GetProperty("startDate").GetString();
        var endDate = data.GetProperty("endDate").GetString();

        // One query loads transfers in both directions, so each row lands in exactly one of the
        // two groupings below unless both sides are this account.
        var transfers = await _db.Transfers
            .Include(t => t.FromAccount)
            .Include(t => t.ToAccount)
            .Where(t => (t.FromAccountId == accId || t.ToAccountId == accId)
                && String.Compare(t.Date, startDate) >= 0 
                && String.Compare(t.Date, endDate) <= 0)
            .ToListAsync();

        // Outflows sum the amount sent, in this account's currency. The counterpart's name and
        // this account's currency are taken from the first transfer in each group.
        var outflows = transfers
            .Where(t => t.FromAccountId == accId)
            .GroupBy(t => t.ToAccountId)
            .ToDictionary(g => g.Key, g => new 
            { 
                name = g.First().ToAccount.AccountName,
                currency = g.First().FromAccount.Currency,
                outflow = g.Sum(t => t.Amount) 
            });

        // Inflows sum the converted amount when present, falling back to the amount sent; the
        // converted amount is in this account's currency too.
        var inflows = transfers
            .Where(t => t.ToAccountId == accId)
            .GroupBy(t => t.FromAccountId)
            .ToDictionary(g => g.Key, g => new 
            { 
                name = g.First().FromAccount.AccountName,
                currency = g.First().ToAccount.Currency,
                inflow = g.Sum(t => t.ConvertedAmount ?? t.Amount) 
            });

        // Union keeps each counterpart once. When money moved both ways, the name comes from the
        // outflow entry: 120.4 sent and 50.6 received give outflow 120, inflow 51 and delta −69.
        var allCounterpartIds = outflows.Keys.Union(inflows.Keys).ToList();
        // The reported currency is this account's, the one the figures are in. Delta is the
        // rounded inflow minus the rounded outflow, so a counterpart that was only paid gives a
        // negative delta.
        var report = allCounterpartIds.Select(id => new
        {
            accountId = id,
            accountName = outflows.ContainsKey(id) ? outflows[id].name : inflows[id].name,
            currency = outflows.ContainsKey(id) ? outflows[id].currency : inflows[id].currency,
            outflow = outflows.ContainsKey(id) ? Math.Round(outflows[id].outflow) : 0,
            inflow = inflows.ContainsKey(id) ? Math.Round(inflows[id].inflow) : 0,
            delta = (inflows.ContainsKey(id) ? Math.Round(inflows[id].inflow) : 0) - (outflows.ContainsKey(id) ? Math.Round(outflows[id].outflow) : 0)
        }).ToList();

        return new { success = true, data = report };
    }

    /// <summary>
    /// Returns schedule rows whose due date text equals today's yyyy-MM-dd. Unlike the dashboard
    /// query, no outstanding-amount filter is applied.
    /// </summary>
    public async Task<object> GetDueLoanPaymentsAsync()
    {
        var today = _clock.Today;
        var todayStr = today.ToString("yyyy-MM-dd");

        // The projection runs in the query, so only the listed fields are read from the schedule
        // and its loan.
        var schedules = await _db.LoanPaymentSchedules
            .Include(p => p.Loan)
            .Where(p => p.DueDate == todayStr)
            .Select(p => new
            {
                id = p.Id,
                loanId = p.Loan.Id,
                loanName = p.Loan.LoanName,
                dueDate = p.DueDate,
                amountDue = p.AmountDue
            })
            .ToListAsync();

        return new { success = true, data = schedules };
    }

    /// <summary>
    /// The window starts after today and runs through today + 3, inclusive. Day 10 yields days 11,
    /// 12 and 13, so together with GetDueLoanPaymentsAsync the two calls cover today to today + 3
    /// without overlap.
    /// </summary>
    public async Task<object> GetUpcoming3DaysLoanPaymentsAsync()
    {
        var today = _clock.Today;
        var todayStr = today.ToString("yyyy-MM-dd");
        var limit = today.AddDays(3);
        var limitStr = limit.ToString("yyyy-MM-dd");

        var schedules = await _db.LoanPaymentSchedules
            .Include(p => p.Loan)
            .Where(p => String.Compare(p.DueDate, todayStr) > 0 && String.Compare(p.DueDate, limitStr) <= 0)
            .Select(p => new
            {
                id = p.Id,
                loanId = p.Loan.Id,
                loanName = p.Loan.LoanName,
                dueDate = p.DueDate,
                amountDue = p.AmountDue
            })
            .ToListAsync();

        return new { success = true, data = schedules };
    }

    /// <summary>
    /// Builds the same twelve-month shape as CompareBudgetVsFactAsync, but loads the budgets,
    /// planned lines, incomes and transactions once before the loop and then slices them per month.
    /// </summary>
    public async Task<object> GetDynamicReportDataAsync(JsonElement data)
    {
        var year = data.GetProperty("year").GetInt32();
        var monthsData = new List<object>();
        string[] monthNames = {
            "January", "February", "March", "April", "May", "June",
            "July", "August", "September", "October", "November", "December"
        };

        // Fetch budgets for the selected year
        var budgets = await _db.Budgets.Where(b => b.Year == year).ToListAsync();
        // These are the ids of every budget in the year, used to fetch all planned lines in one
        // query each.
        var budgetIds = budgets.Select(b => b.Id).ToList();

        // Fetch planned incomes
        var plannedIncomesQuery = _db.BudgetIncomes
            .Where(bi => budgetIds.Contains(bi.BudgetId))
            .Join(_db.IncomeSources, bi => bi.PlannedIncomeId, s => s.Id, (bi, s) => new { bi.BudgetId, CategoryName = s.Name, bi.PlannedIncomeAmount });
        var plannedIncomes = await plannedIncomesQuery.ToListAsync();

        // Fetch planned expenses
        var plannedExpensesQuery = _db.BudgetExpenses
            .Where(be => budgetIds.Contains(be.BudgetId))
            .Join(_db.Categories, be => be.PlannedExpensesCategoryId, c => c.Id, (be, c) => new { be.BudgetId, CategoryName = c.Name, be.PlannedExpensesAmount });
        var plannedExpenses = await plannedExpensesQuery.ToListAsync();

        // Fetch actual incomes
        var startingDateStr = $"{year}-01-01";
        // These are literal year bounds, inclusive and compared as text.
        var endingDateStr = $"{year}-12-31";
        var actualIncomes = await _db.Incomes
            .Include(i => i.Source)
            .Where(i => String.Compare(i.Date, startingDateStr) >= 0 && String.Compare(i.Date, endingDateStr) <= 0)
            .ToListAsync();

        // Fetch actual transactions (expenses)
        var actualTransactions = await _db.Transactions
            .Include(t => t.Category)
            .Where(t => String.Compare(t.Date, startingDateStr) >= 0 && String.Compare(t.Date, endingDateStr) <= 0)
            .ToListAsync();

        // Compile monthly dataset presentations
        for (int m = 1; m <= 12; m++)
        {
            var currentBudget = budgets.FirstOrDefault(b => b.Month == m);
            // With no budget for month m the id becomes −1, so only plan rows with BudgetId −1
            // would be kept, leaving the planned dictionaries empty otherwise.
            var currentBudgetId = currentBudget?.Id ?? -1;

            var monthPlannedIncomes = plannedIncomes.Where(x => x.BudgetId == currentBudgetId)
                .GroupBy(x => x.CategoryName)
                .ToDictionary(g => g.Key, g => g.Sum(x => x.PlannedIncomeAmount));

            var monthPlannedExpenses = plannedExpenses.Where(x => x.BudgetId == currentBudgetId)
                .GroupBy(x => x.CategoryName)
                .ToDictionary(g => g.Key, g => g.Sum(x => x.PlannedExpensesAmount));

            // Actual figures are filtered by parsed month and year, so unparseable dates drop out,
            // as in CompareBudgetVsFactAsync.
            var monthFactIncomes = actualIncomes.Where(i => DateTime.TryParse(i.Date, out var d) && d.Month == m && d.Year == year)
                .GroupBy(i => i.Source.Name)
                .ToDictionary(g => g.Key, g => g.Sum(i => i.Amount));

            var monthFactExpenses = actualTransactions.Where(t => DateTime.TryParse(t.Date, out var d) && d.Month == m && d.Year == year)
                .GroupBy(t => t.Category.Name)
                .ToDictionary(g => g.Key, g => g.Sum(t => t.Amount));

            monthsData.Add(new
            {
                month = m,
                monthName = monthNames[m - 1],
                plannedIncomesByCategory = monthPlannedIncomes,
                factIncomesByCategory = monthFactIncomes,
                plannedExpensesByCategory = monthPlannedExpenses,
                factExpensesByCategory = monthFactExpenses
            });
        }

        // One entry is returned per month, in order from 1 to 12, even when a month has no budget
        // or activity.
        return new { success = true, data = monthsData };
    }
}

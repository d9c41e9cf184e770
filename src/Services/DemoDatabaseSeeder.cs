/*
 * Wipes and refills the database with one fixed set of demo finance data (categories, income
 * sources, accounts, budgets, loans, incomes, transactions, transfers, recurring payments and
 * templates) when the stored seed version differs from SeedVersion. EnsureSeededAsync creates the
 * schema, reads the version setting and, on a mismatch, calls ClearDemoDataAsync and then
 * SeedAsync. SeedAsync saves in stages so that Ids generated for parents exist before child rows
 * use them as foreign keys. After all rows are stored it recomputes account balances from those
 * rows. The version setting is written in the last save, so a run that fails earlier leaves no
 * matching version and the next call seeds again.
 */
using System.Globalization;
using Backend.Data;
using Backend.Models;
using Microsoft.EntityFrameworkCore;

namespace Backend.Services;

public static class DemoDatabaseSeeder
{
    /// <summary>
    /// Compared by exact ordinal equality with the stored value, so changing this string makes
    /// every existing database be wiped and reseeded on the next EnsureSeededAsync call.
    /// </summary>
    public const string SeedVersion = "demo-seed-v5-eur-2026";
    /// <summary>
    /// The "demo." prefix puts this key in the set that ClearDemoDataAsync deletes, so a reset
    /// always removes the old marker before a new one is written.
    /// </summary>
    public const string SeedVersionSettingKey = "demo.seedVersion";
    private const string SeededAtUtcSettingKey = "demo.seededAtUtc";
    /// <summary>
    /// A constant rather than the current time, so the stored setting is the same on every seeding
    /// run.
    /// </summary>
    private const string FixedSeededAtUtc = "2026-05-13T00:00:00.0000000Z";

    /// <summary>
    /// Returns true when data was cleared and reseeded, and false when the stored version already
    /// matched and nothing was touched.
    /// </summary>
    public static async Task<bool> EnsureSeededAsync(AppDbContext db)
    {
        // EnsureCreatedAsync creates the database and its tables only when the database does not
        // exist yet.
        await db.Database.EnsureCreatedAsync();
        DatabaseSchemaMigrator.EnsureCompatible(db);
        // Yields null on a fresh database or after a failed run, and null never equals
        // SeedVersion, so either case leads to a full reseed.
        var currentVersion = await db.Settings
            .Where(setting => setting.Key == SeedVersionSettingKey)
            .Select(setting => setting.Value)
            .FirstOrDefaultAsync();
        if (string.Equals(currentVersion, SeedVersion, StringComparison.Ordinal))
            return false;

        // Clearing first keeps the fixed demo rows from being inserted a second time on top of old
        // data.
        await ClearDemoDataAsync(db);
        await SeedAsync(db);
        return true;
    }

    /// <summary>
    /// Deletes every row of each listed table, seeded or not. Only the settings table is filtered.
    /// Tables that hold references appear before the tables they point to.
    /// </summary>
    private static async Task ClearDemoDataAsync(AppDbContext db)
    {
        db.DescriptionTemplates.RemoveRange(db.DescriptionTemplates);
        db.LoanPayments.RemoveRange(db.LoanPayments);
        db.LoanPaymentSchedules.RemoveRange(db.LoanPaymentSchedules);
        db.RecurringPayments.RemoveRange(db.RecurringPayments);
        db.BudgetExpenses.RemoveRange(db.BudgetExpenses);
        db.BudgetIncomes.RemoveRange(db.BudgetIncomes);
        db.Budgets.RemoveRange(db.Budgets);
        db.Transfers.RemoveRange(db.Transfers);
        db.Transactions.RemoveRange(db.Transactions);
        db.Incomes.RemoveRange(db.Incomes);
        db.Loans.RemoveRange(db.Loans);
        db.Accounts.RemoveRange(db.Accounts);
        db.Categories.RemoveRange(db.Categories);
        db.IncomeSources.RemoveRange(db.IncomeSources);
        // Removes the "demo." keys plus the currency and seed-period keys that SeedAsync adds
        // again, so re-adding them does not meet existing rows; any other setting is kept.
        db.Settings.RemoveRange(db.Settings.Where(setting =>
            setting.Key.StartsWith("demo.") ||
            setting.Key == "mainCurrency" ||
            setting.Key == "defaultCurrency" ||
            setting.Key == "reportingCurrency" ||
            setting.Key == "seedPeriodStart" ||
            setting.Key == "seedPeriodEnd"));
        // All deletions are committed together in this one save.
        await db.SaveChangesAsync();
    }

    private static async Task SeedAsync(AppDbContext db)
    {
        // Currencies are settled before any account or budget that uses the EUR or GBP codes is
        // added.
        await EnsureCurrenciesAsync(db);

        // These entities have no Ids until the save after AddRange; later rows read category.Id
        // and source.Id from them.
        var groceries = new Category { Name = "Groceries" };
        var restaurants = new Category { Name = "Restaurants" };
        var transport = new Category { Name = "Transport" };
        var utilities = new Category { Name = "Utilities" };
        var health = new Category { Name = "Health" };
        var entertainment = new Category { Name = "Entertainment" };
        var travel = new Category { Name = "Travel" };
        var education = new Category { Name = "Education" };
        var home = new Category { Name = "Home" };
        var gifts = new Category { Name = "Gifts" };
        var salary = new IncomeSource { Name = "Salary" };
        var freelance = new IncomeSource { Name = "Freelance" };
        var interest = new IncomeSource { Name = "Interest" };
        var cashback = new IncomeSource { Name = "Cashback" };

        // The Balance values given here are replaced by RecalculateAccountBalancesAsync; only
        // InitialBalance and the rows added later decide the final balance. A negative
        // InitialBalance marks the card as owing money.
        var mainChecking = new Account { AccountName = "Main Checking (EUR)", Currency = "EUR", InitialBalance = 2100, Balance = 10187.81, IsActive = true };
        var emergencySavings = new Account { AccountName = "Savings (EUR)", Currency = "EUR", InitialBalance = 9000, Balance = 10018.75, IsActive = true };
        var cashWallet = new Account { AccountName = "Cash Wallet (GBP)", Currency = "GBP", InitialBalance = 1200, Balance = 2875.00, IsActive = true };
        var euroTravel = new Account { AccountName = "Travel (EUR)", Currency = "EUR", InitialBalance = 400, Balance = 665.45, IsActive = true };
        var creditCard = new Account { AccountName = "Credit Card (EUR)", Currency = "EUR", InitialBalance = -350, Balance = -423.99, IsActive = true };
        // No row below references this account, so its recalculated balance stays equal to
        // InitialBalance, 125.
        var inactiveWallet = new Account { AccountName = "Archived Pocket (EUR)", Currency = "EUR", InitialBalance = 125, Balance = 125, IsActive = false };

        db.AddRange(groceries, restaurants, transport, utilities, health, entertainment, travel, education, home, gifts,
            salary, freelance, interest, cashback, mainChecking, emergencySavings, cashWallet, euroTravel, creditCard, inactiveWallet);
        // Saving here fills the generated Ids that every later row uses as a foreign key.
        await db.SaveChangesAsync();

        var mayBudget = new Budget
        {
            Month = 5,
            Year = 2026,
            Description = "May demo operating plan",
            Currency = "EUR",
            CreatedAt = "2026-04-26",
            UpdatedAt = "2026-04-26",
            Status = "approved"
        };
        var aprilBudget = new Budget
        {
            Month = 4,
            Year = 2026,
            Description = "April demo baseline",
            Currency = "EUR",
            CreatedAt = "2026-03-27",
            UpdatedAt = "2026-03-29",
            Status = "closed"
        };
        // OutstandingAmount is stored as given and is not derived from the payment rows created
        // later.
        var carLoan = new Loan
        {
            LoanName = "Demo Car Loan",
            LoanAmount = 16000,
            OutstandingAmount = 11560,
            InterestRate = 0,
            Currency = "EUR",
            StartDate = "2025-08-01",
            DueDate = "2028-08-01"
        };
        // 1800 minus the four 300 payments recorded for February to May gives this
        // OutstandingAmount of 600.
        var laptopLoan = new Loan
        {
            LoanName = "Demo Laptop Installment",
            LoanAmount = 1800,
            OutstandingAmount = 600,
            InterestRate = 0,
            Currency = "EUR",
            StartDate = "2026-01-15",
            DueDate = "2026-07-20"
        };

        db.AddRange(mayBudget, aprilBudget, carLoan, laptopLoan);
        // Budget and loan Ids are needed by the plan lines, schedules and payments added next.
        await db.SaveChangesAsync();

        // These plan lines are only tracked here; they reach the database with the save that
        // follows the monthly budgets.
        db.AddRange(
            new BudgetIncome { BudgetId = mayBudget.Id, PlannedIncomeId = salary.Id, PlannedIncomeAmount = 4800 },
            new BudgetIncome { BudgetId = mayBudget.Id, PlannedIncomeId = freelance.Id, PlannedIncomeAmount = 750 },
            new BudgetIncome { BudgetId = mayBudget.Id, PlannedIncomeId = interest.Id, PlannedIncomeAmount = 35 },
            new BudgetExpense { BudgetId = mayBudget.Id, PlannedExpensesCategoryId = groceries.Id, PlannedExpensesAmount = 650 },
            new BudgetExpense { BudgetId = mayBudget.Id, PlannedExpensesCategoryId = restaurants.Id, PlannedExpensesAmount = 280 },
            new BudgetExpense { BudgetId = mayBudget.Id, PlannedExpensesCategoryId = utilities.Id, PlannedExpensesAmount = 320 },
            new BudgetExpense { BudgetId = mayBudget.Id, PlannedExpensesCategoryId = transport.Id, PlannedExpensesAmount = 240 },
            new BudgetExpense { BudgetId = mayBudget.Id, PlannedExpensesCategoryId = entertainment.Id, PlannedExpensesAmount = 180 },
            new BudgetExpense { BudgetId = mayBudget.Id, PlannedExpensesCategoryId = travel.Id, PlannedExpensesAmount = 500 },
            new BudgetIncome { BudgetId = aprilBudget.Id, PlannedIncomeId = salary.Id, PlannedIncomeAmount = 4800 },
            new BudgetIncome { BudgetId = aprilBudget.Id, PlannedIncomeId = freelance.Id, PlannedIncomeAmount = 500 },
            new BudgetExpense { BudgetId = aprilBudget.Id, PlannedExpensesCategoryId = groceries.Id, PlannedExpensesAmount = 620 },
            new BudgetExpense { BudgetId = aprilBudget.Id, PlannedExpensesCategoryId = utilities.Id, PlannedExpensesAmount = 300 },
            new BudgetExpense { BudgetId = aprilBudget.Id, PlannedExpensesCategoryId = transport.Id, PlannedExpensesAmount = 220 });

        // The history loop further down also generates incomes, transactions and transfers for
        // April and May, so those two months hold both these rows and the generated ones.
        db.AddRange(
            new Income { Date = "2026-05-01", Amount = 4800, SourceId = salary.Id, AccountId = mainChecking.Id, Description = "May salary" },
            new Income { Date = "2026-05-03", Amount = 900, SourceId = freelance.Id, AccountId = mainChecking.Id, Description = "Design sprint payout" },
            new Income { Date = "2026-05-04", Amount = 720, SourceId = freelance.Id, AccountId = cashWallet.Id, Description = "Local consulting" },
            new Income { Date = "2026-04-01", Amount = 4800, SourceId = salary.Id, AccountId = mainChecking.Id, Description = "April salary" },
            new Income { Date = "2026-04-18", Amount = 28.40, SourceId = cashback.Id, AccountId = mainChecking.Id, Description = "Card cashback" },
            new Income { Date = "2026-04-30", Amount = 18.75, SourceId = interest.Id, AccountId = emergencySavings.Id, Description = "Savings interest" });

        // Expense amounts are stored positive and the refund negative; the balance recalculation
        // takes absolute values, so only Type decides the direction.
        db.AddRange(
            new Transaction { Date = "2026-05-02", Amount = 185.32, CategoryId = groceries.Id, AccountId = mainChecking.Id, Description = "Weekly market basket", Type = "expense" },
            new Transaction { Date = "2026-05-03", Amount = 64.90, CategoryId = restaurants.Id, AccountId = mainChecking.Id, Description = "Team lunch", Type = "expense" },
            new Transaction { Date = "2026-05-04", Amount = 120, CategoryId = utilities.Id, AccountId = mainChecking.Id, Description = "Electricity bill", Type = "expense" },
            new Transaction { Date = "2026-05-05", Amount = 78.50, CategoryId = transport.Id, AccountId = mainChecking.Id, Description = "Fuel refill", Type = "expense" },
            new Transaction { Date = "2026-05-05", Amount = 1250, CategoryId = groceries.Id, AccountId = cashWallet.Id, Description = "Neighborhood grocery shop", Type = "expense" },
            new Transaction { Date = "2026-05-06", Amount = 24.99, CategoryId = entertainment.Id, AccountId = creditCard.Id, Description = "Streaming bundle", Type = "expense" },
            new Transaction { Date = "2026-05-06", Amount = 49, CategoryId = education.Id, AccountId = creditCard.Id, Description = "Course subscription", Type = "expense" },
            new Transaction { Date = "2026-05-07", Amount = 280, CategoryId = travel.Id, AccountId = euroTravel.Id, Description = "Train tickets", Type = "expense" },
            new Transaction { Date = "2026-04-06", Amount = 164.12, CategoryId = groceries.Id, AccountId = mainChecking.Id, Description = "April groceries", Type = "expense" },
            new Transaction { Date = "2026-04-10", Amount = 210.75, CategoryId = home.Id, AccountId = mainChecking.Id, Description = "Desk chair", Type = "expense" },
            new Transaction { Date = "2026-04-16", Amount = 52, CategoryId = health.Id, AccountId = mainChecking.Id, Description = "Pharmacy", Type = "expense" },
            new Transaction { Date = "2026-04-21", Amount = -35, CategoryId = home.Id, AccountId = mainChecking.Id, Description = "Return refund", Type = "refund" });

        // Amount is in the source account's currency and ConvertedAmount in the target's: 300 EUR
        // at rate 1.2 gives 300 / 1.2 = 250 GBP for the wallet.
        db.AddRange(
            new Transfer { Date = "2026-05-04", FromAccountId = mainChecking.Id, ToAccountId = emergencySavings.Id, Amount = 1000, ConvertedAmount = 1000, ConversionRate = 1, OperationType = "transfer" },
            new Transfer { Date = "2026-05-05", FromAccountId = mainChecking.Id, ToAccountId = cashWallet.Id, Amount = 300, ConvertedAmount = 250, ConversionRate = 1.2, OperationType = "buy" });

        // Recurring payments play no part in the balance recalculation; they only describe future
        // charges.
        db.AddRange(
            new RecurringPayment { Name = "Demo Rent", Amount = 1450, Currency = "EUR", DueDay = 2, Recurrence = "monthly", Type = "expense", StartDate = "2026-01-01", Notes = "Apartment rent", AccountId = mainChecking.Id, CategoryId = home.Id },
            new RecurringPayment { Name = "Demo Internet", Amount = 55, Currency = "EUR", DueDay = 12, Recurrence = "monthly", Type = "expense", StartDate = "2026-01-01", Notes = "Fiber plan", AccountId = mainChecking.Id, CategoryId = utilities.Id },
            new RecurringPayment { Name = "Demo Gym", Amount = 40, Currency = "EUR", DueDay = 18, Recurrence = "monthly", Type = "expense", StartDate = "2026-02-01", Notes = "Fitness membership", AccountId = creditCard.Id, CategoryId = health.Id },
            new RecurringPayment { Name = "Demo Travel Insurance", Amount = 160, Currency = "EUR", DueDay = 25, Recurrence = "yearly", Type = "expense", StartDate = "2025-05-25", Notes = "Annual policy", AccountId = euroTravel.Id, CategoryId = travel.Id });

        // Expense templates point at a category and income templates at a source, matching their
        // Context value.
        db.AddRange(
            new DescriptionTemplate { Text = "Weekly market basket", Context = "expense", CategoryId = groceries.Id, UsageCount = 4, LastUsedAt = "2026-05-02" },
            new DescriptionTemplate { Text = "Electricity bill", Context = "expense", CategoryId = utilities.Id, UsageCount = 3, LastUsedAt = "2026-05-04" },
            new DescriptionTemplate { Text = "May salary", Context = "income", SourceId = salary.Id, UsageCount = 5, LastUsedAt = "2026-05-01" },
            new DescriptionTemplate { Text = "Design sprint payout", Context = "income", SourceId = freelance.Id, UsageCount = 2, LastUsedAt = "2026-05-03" });

        // Adds budgets for the ten months not created above; April and May are skipped so each
        // month of 2026 has exactly one budget.
        var monthlyBudgets = new List<Budget>();
        for (var month = 1; month <= 12; month++)
        {
            var monthDate = new DateTime(2026, month, 1);
            if (month is 4 or 5)
                continue;
            monthlyBudgets.Add(new Budget
            {
                Month = month,
                Year = 2026,
                Description = $"{EnglishMonth(monthDate)} demo operating plan",
                Currency = "EUR",
                CreatedAt = FormatDate(new DateTime(2025, 12, 20).AddMonths(month - 1)),
                UpdatedAt = FormatDate(new DateTime(2025, 12, 23).AddMonths(month - 1)),
                Status = month < 5 ? "closed" : "approved"
            });
        }
        db.Budgets.AddRange(monthlyBudgets);
        // Saving fills budget.Id for the per-month plan lines built next.
        await db.SaveChangesAsync();

        // Typed as object so BudgetIncome and BudgetExpense rows can go through one AddRange.
        var budgetRows = new List<object>();
        foreach (var budget in monthlyBudgets)
        {
            budgetRows.Add(new BudgetIncome { BudgetId = budget.Id, PlannedIncomeId = salary.Id, PlannedIncomeAmount = 4800 });
            // Freelance plan grows 15 per month: June gives 650 + 6 × 15 = 740.
            budgetRows.Add(new BudgetIncome { BudgetId = budget.Id, PlannedIncomeId = freelance.Id, PlannedIncomeAmount = 650 + budget.Month * 15 });
            budgetRows.Add(new BudgetIncome { BudgetId = budget.Id, PlannedIncomeId = interest.Id, PlannedIncomeAmount = 20 });
            // Grocery plan grows 8 per month: December gives 560 + 96 = 656.
            budgetRows.Add(new BudgetExpense { BudgetId = budget.Id, PlannedExpensesCategoryId = groceries.Id, PlannedExpensesAmount = 560 + budget.Month * 8 });
            budgetRows.Add(new BudgetExpense { BudgetId = budget.Id, PlannedExpensesCategoryId = restaurants.Id, PlannedExpensesAmount = 210 });
            // Winter months 1, 2 and 12 plan 320 for utilities; all others plan 260.
            budgetRows.Add(new BudgetExpense { BudgetId = budget.Id, PlannedExpensesCategoryId = utilities.Id, PlannedExpensesAmount = 260 + ((budget.Month is 1 or 2 or 12) ? 60 : 0) });
            budgetRows.Add(new BudgetExpense { BudgetId = budget.Id, PlannedExpensesCategoryId = transport.Id, PlannedExpensesAmount = 190 });
            budgetRows.Add(new BudgetExpense { BudgetId = budget.Id, PlannedExpensesCategoryId = entertainment.Id, PlannedExpensesAmount = 140 });
        }
        db.AddRange(budgetRows);

        // Generates a full year of activity for every month from January to December, each with
        // the same day offsets from the first of the month.
        var historicalRows = new List<object>();
        for (var month = 1; month <= 12; month++)
        {
            var monthDate = new DateTime(2026, month, 1);
            // DaysInMonth gives the real last day, 28 for February 2026, so interest always lands
            // on the month's final date.
            var monthEnd = new DateTime(2026, month, DateTime.DaysInMonth(2026, month));
            var monthName = EnglishMonth(monthDate);
            // Months divisible by 4 (April, August, December) get 5100 instead of 4800.
            var salaryAmount = 4800 + (month % 4 == 0 ? 300 : 0);
            // Rises 35 a month: January gives 655 and December gives 1040.
            var consultingAmount = 620 + month * 35;

            historicalRows.Add(new Income { Date = FormatDate(monthDate), Amount = salaryAmount, SourceId = salary.Id, AccountId = mainChecking.Id, Description = $"{monthName} salary" });
            // AddDays(13) from the first puts this payout on the 14th.
            historicalRows.Add(new Income { Date = FormatDate(monthDate.AddDays(13)), Amount = consultingAmount, SourceId = freelance.Id, AccountId = mainChecking.Id, Description = $"{monthName} consulting payout" });
            historicalRows.Add(new Income { Date = FormatDate(monthEnd), Amount = 18 + month, SourceId = interest.Id, AccountId = emergencySavings.Id, Description = $"{monthName} savings interest" });
            // Cashback lands on the 21st on the card account: April gives 12 + 4 × 0.75 = 15.
            historicalRows.Add(new Income { Date = FormatDate(monthDate.AddDays(20)), Amount = 12 + month * 0.75, SourceId = cashback.Id, AccountId = creditCard.Id, Description = $"{monthName} card cashback" });

            // Groceries on the 3rd, rising 7.5 a month: February gives 180.
            historicalRows.Add(new Transaction { Date = FormatDate(monthDate.AddDays(2)), Amount = 165 + month * 7.5, CategoryId = groceries.Id, AccountId = mainChecking.Id, Description = $"{monthName} supermarket run", Type = "expense" });
            historicalRows.Add(new Transaction { Date = FormatDate(monthDate.AddDays(5)), Amount = 58 + month, CategoryId = restaurants.Id, AccountId = mainChecking.Id, Description = $"{monthName} dinner out", Type = "expense" });
            // Winter months add 55, so January utilities are 173 while June is 118.
            historicalRows.Add(new Transaction { Date = FormatDate(monthDate.AddDays(8)), Amount = 118 + ((month is 1 or 2 or 12) ? 55 : 0), CategoryId = utilities.Id, AccountId = mainChecking.Id, Description = $"{monthName} utilities", Type = "expense" });
            historicalRows.Add(new Transaction { Date = FormatDate(monthDate.AddDays(11)), Amount = 72 + month * 2, CategoryId = transport.Id, AccountId = mainChecking.Id, Description = $"{monthName} transit pass", Type = "expense" });
            historicalRows.Add(new Transaction { Date = FormatDate(monthDate.AddDays(16)), Amount = 35 + month, CategoryId = health.Id, AccountId = creditCard.Id, Description = $"{monthName} pharmacy", Type = "expense" });
            historicalRows.Add(new Transaction { Date = FormatDate(monthDate.AddDays(22)), Amount = 44 + month * 1.5, CategoryId = entertainment.Id, AccountId = creditCard.Id, Description = $"{monthName} cinema and media", Type = "expense" });
            // March, June, September and December each get a refund of −29 on the 25th, which the
            // recalculation counts as +29 to main checking.
            if (month % 3 == 0)
                historicalRows.Add(new Transaction { Date = FormatDate(monthDate.AddDays(24)), Amount = -29, CategoryId = home.Id, AccountId = mainChecking.Id, Description = $"{monthName} store refund", Type = "refund" });

            // Each month moves 550 to savings on the 4th and buys 200 GBP for 240 EUR on the 19th.
            historicalRows.Add(new Transfer { Date = FormatDate(monthDate.AddDays(3)), FromAccountId = mainChecking.Id, ToAccountId = emergencySavings.Id, Amount = 550, ConvertedAmount = 550, ConversionRate = 1, OperationType = "transfer" });
            historicalRows.Add(new Transfer { Date = FormatDate(monthDate.AddDays(18)), FromAccountId = mainChecking.Id, ToAccountId = cashWallet.Id, Amount = 240, ConvertedAmount = 200, ConversionRate = 1.2, OperationType = "buy" });

            // Six schedule entries of 300 on the 20th, February to July, total 1800, the loan
            // amount; the last falls on 2026-07-20, the loan's DueDate.
            if (month >= 2 && month <= 7)
                historicalRows.Add(new LoanPaymentSchedule { LoanId = laptopLoan.Id, DueDate = FormatDate(monthDate.AddDays(19)), AmountDue = 300 });
            // Only February to May are paid, charged to the credit card, which leaves the 600
            // outstanding.
            if (month >= 2 && month <= 5)
                historicalRows.Add(new LoanPayment { LoanId = laptopLoan.Id, AccountId = creditCard.Id, PaymentDate = FormatDate(monthDate.AddDays(19)), PaymentAmount = 300 });
        }

        // AddMonths keeps day 8, giving 31 monthly due dates from 2026-01-08 to 2028-07-08, before
        // the loan's 2028-08-01 end.
        for (var due = new DateTime(2026, 1, 8); due < new DateTime(2028, 8, 1); due = due.AddMonths(1))
        {
            historicalRows.Add(new LoanPaymentSchedule { LoanId = carLoan.Id, DueDate = FormatDate(due), AmountDue = 444 });
            // Six payments of 444, January to June 2026, are recorded from main checking, 2664 in
            // all.
            if (due <= new DateTime(2026, 6, 8))
                historicalRows.Add(new LoanPayment { LoanId = carLoan.Id, AccountId = mainChecking.Id, PaymentDate = FormatDate(due), PaymentAmount = 444 });
        }
        // A closing entry of 460 falls on the loan's own DueDate, one month after the last 444
        // entry.
        historicalRows.Add(new LoanPaymentSchedule { LoanId = carLoan.Id, DueDate = carLoan.DueDate, AmountDue = 460 });
        db.AddRange(historicalRows);
        // All generated history rows are committed in this one save, before the balances are
        // recomputed from them.
        await db.SaveChangesAsync();

        // Reads the saved rows from the database, so it must follow the save above; the new
        // balances are only changed on the tracked accounts and are stored by the final save.
        await RecalculateAccountBalancesAsync(db);

        // Settings are added last, so the version marker appears only once everything before it
        // has succeeded.
        db.Settings.AddRange(
            new Setting { Key = SeedVersionSettingKey, Value = SeedVersion },
            new Setting { Key = SeededAtUtcSettingKey, Value = FixedSeededAtUtc },
            new Setting { Key = "mainCurrency", Value = "EUR" },
            new Setting { Key = "defaultCurrency", Value = "EUR" },
            new Setting { Key = "reportingCurrency", Value = "EUR" },
            new Setting { Key = "seedPeriodStart", Value = "2026-01-01" },
            new Setting { Key = "seedPeriodEnd", Value = "2026-12-31" });

        // Commits the recalculated balances and the settings together.
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Invariant culture keeps month names in English whatever the server culture is, for example
    /// "May" in descriptions.
    /// </summary>
    private static string EnglishMonth(DateTime date) => date.ToString("MMMM", CultureInfo.InvariantCulture);

    /// <summary>
    /// Dates are stored as yyyy-MM-dd strings with invariant digits, so "2026-05-04" sorts
    /// correctly as text.
    /// </summary>
    private static string FormatDate(DateTime date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Sets each Balance to InitialBalance plus incomes, plus refunds minus expenses, minus
    /// outgoing transfer amounts, plus incoming converted amounts, minus loan payments, rounded to
    /// two decimals. For the travel account: 400 − 280 train tickets = 120.
    /// </summary>
    private static async Task RecalculateAccountBalancesAsync(AppDbContext db)
    {
        var accounts = await db.Accounts.ToListAsync();
        foreach (var account in accounts)
        {
            var incomeTotal = await db.Incomes.Where(income => income.AccountId == account.Id).SumAsync(income => income.Amount);
            // Transactions are loaded into memory so the type check and sign rule below run in C#.
            var transactions = await db.Transactions.Where(transaction => transaction.AccountId == account.Id).ToListAsync();
            // Type "refund", in any letter case, adds the absolute amount; any other type
            // subtracts it. So a −35 refund adds 35 and a 185.32 expense subtracts 185.32.
            var transactionImpact = transactions.Sum(transaction => string.Equals(transaction.Type, "refund", StringComparison.OrdinalIgnoreCase)
                ? Math.Abs(transaction.Amount)
                : -Math.Abs(transaction.Amount));
            // Outgoing transfers subtract Amount in the sender's currency.
            var outgoingTransfers = await db.Transfers.Where(transfer => transfer.FromAccountId == account.Id).SumAsync(transfer => transfer.Amount);
            // Incoming transfers add ConvertedAmount, falling back to Amount when it is null; the
            // 300 EUR buy adds 250 to the GBP wallet.
            var incomingTransfers = await db.Transfers.Where(transfer => transfer.ToAccountId == account.Id).SumAsync(transfer => transfer.ConvertedAmount ?? transfer.Amount);
            // Loan payments reduce the paying account: four card payments of 300 take 1200 from
            // the credit card.
            var loanPayments = await db.LoanPayments.Where(payment => payment.AccountId == account.Id).SumAsync(payment => payment.PaymentAmount);
            account.Balance = Math.Round(account.InitialBalance + incomeTotal + transactionImpact - outgoingTransfers + incomingTransfers - loanPayments, 2);
        }
    }

    /// <summary>
    /// Adds any of USD, EUR, GBP, PLN and CHF that are missing, keeps every other existing
    /// currency, and removes rows with the code UAH or the name Hryvnia.
    /// </summary>
    private static async Task EnsureCurrenciesAsync(AppDbContext db)
    {
        // Codes are read before any change and compared ignoring case, so an existing "eur" row
        // keeps a second EUR from being added.
        var existingCodes = (await db.Currencies.Select(currency => currency.Code).ToListAsync())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Rows are matched by either the code or the name, so a row with only one of the two is
        // still removed.
        db.Currencies.RemoveRange(db.Currencies.Where(currency => currency.Code == "UAH" || currency.Name == "Hryvnia"));
        if (!existingCodes.Contains("USD")) db.Currencies.Add(new Currency { Code = "USD", Name = "US Dollar" });
        if (!existingCodes.Contains("EUR")) db.Currencies.Add(new Currency { Code = "EUR", Name = "Euro" });
        if (!existingCodes.Contains("GBP")) db.Currencies.Add(new Currency { Code = "GBP", Name = "Pound Sterling" });
        if (!existingCodes.Contains("PLN")) db.Currencies.Add(new Currency { Code = "PLN", Name = "Polish Zloty" });
        if (!existingCodes.Contains("CHF")) db.Currencies.Add(new Currency { Code = "CHF", Name = "Swiss Franc" });
        // Removals and additions are committed together in one save.
        await db.SaveChangesAsync();
    }
}

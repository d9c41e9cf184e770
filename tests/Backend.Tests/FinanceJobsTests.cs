/*
 * Exercises the money jobs on the personal workspace by sending messages, then reading balances
 * and row lists back through the same messages a client uses. The clock is fixed, so due-today and
 * next-three-days lists and the dashboard date come out the same on every run. All asserted
 * balances fit a start of 1000 in Main after SetUpWithAccount, and the worked sums below use that
 * figure. The helpers Names and Balance pull one string column out of a reply array, or one
 * account's balance by name.
 */
using System.Text.Json;

namespace Backend.Tests;

/// <summary>
/// The money jobs on the personal (encrypted) workspace, each through its messages. The clock
/// stands at 2026-05-17.
/// </summary>
public class FinanceJobsTests
{
    /// <summary>
    /// Names keeps the reply's row order, so an assertion on its result also checks the ordering.
    /// </summary>
    private static string[] Names(JsonElement rows, string property) =>
        rows.EnumerateArray().Select(r => r.GetProperty(property).GetString()!).ToArray();

    /// <summary>
    /// Balance reads all accounts again on each call; Single throws if no account, or more than
    /// one, has the name.
    /// </summary>
    private static double Balance(TestApp app, string account) =>
        app.Data("accounts.getAll").EnumerateArray().Single(a => a.GetProperty("accountName").GetString() == account)
            .GetProperty("balance").GetDouble();

    [Fact]
    public void AccountsCategoriesCurrenciesAndIncomeSources()
    {
        using var app = new TestApp();
        app.SetUpWithAccount();
        // The vault starts with only EUR, so a USD account is refused until that currency has been
        // added.
        Assert.Equal(["EUR"], Names(app.Data("currencies.getAll"), "code"));
        Assert.Contains("Add it in Settings first", TestApp.Error(app.Send("accounts.add", new { accountName = "Dollars", currency = "USD" })));

        app.Ok("categories.add", new { name = "Food" });
        app.Ok("incomeSources.add", new { name = "Salary" });
        // Categories and income sources are returned as plain strings, not objects.
        Assert.Equal(["Food"], app.Data("categories.getAll").EnumerateArray().Select(c => c.GetString()));
        Assert.Equal(["Salary"], app.Data("incomeSources.getAll").EnumerateArray().Select(c => c.GetString()));
        // A currency still used by an account cannot be deleted; once Main is gone, lowercase eur
        // deletes it, so the code match ignores case.
        Assert.Contains("used in accounts", TestApp.Error(app.Send("currencies.delete", new { code = "EUR" })));

        app.Ok("categories.delete", new { name = "Food" });
        app.Ok("incomeSources.delete", new { name = "Salary" });
        app.Ok("accounts.delete", new { accountName = "Main" });
        app.Ok("currencies.delete", new { code = "eur" });
        // The four counts are summed to check that all four lists ended empty.
        Assert.Equal(0, app.Data("accounts.getAll").GetArrayLength() + app.Data("categories.getAll").GetArrayLength()
            + app.Data("incomeSources.getAll").GetArrayLength() + app.Data("currencies.getAll").GetArrayLength());
    }

    [Fact]
    public void ExpensesRefundsAndDescriptionSuggestions()
    {
        using var app = new TestApp();
        app.SetUpWithAccount();
        app.Ok("transactions.add", new { amount = 100, categoryName = "Food", accountName = "Main", date = "2026-05-02", description = "Weekly market" });
        app.Ok("transactions.add", new { amount = 50, categoryName = "Food", accountName = "Main", date = "2026-04-20", description = "Weekly market" });
        app.Ok("transactions.addRefund", new { amount = 30, categoryName = "Food", accountName = "Main", date = "2026-05-03" });
        // The overdraft is refused, since only 1000 - 100 - 50 + 30 = 880 is left in Main.
        Assert.Contains("Insufficient funds", TestApp.Error(app.Send("transactions.add", new { amount = 5000, categoryName = "Food", accountName = "Main", date = "2026-05-04" })));
        Assert.Equal(880, Balance(app, "Main"));

        Assert.Equal(3, app.Data("transactions.getAll").GetArrayLength());
        // The May range holds the refund and the market expense, with the refund first; the refund
        // sent without a description shows the text Refund -.
        var may = app.Data("transactions.getForPeriodDates", new { startDate = "2026-05-01", endDate = "2026-05-31" });
        Assert.Equal(["Refund -", "Weekly market"], Names(may, "description"));
        // The month filter takes month and year pairs and returns only the April row.
        Assert.Equal(["2026-04-20"], Names(app.Data("transactions.getForPeriodMonths", new { months = new[] { new { month = 4, year = 2026 } } }), "date"));
        // The lowercase query week still matches Weekly market, and the description used twice is
        // suggested once.
        Assert.Equal(["Weekly market"], app.Data("descriptions.getSuggestions", new { context = "expense", query = "week" }).EnumerateArray().Select(s => s.GetString()));

        // Deleting the 100 expense gives it back: 880 + 100 = 980.
        app.Ok("transactions.delete", new { id = may[1].GetProperty("id").GetInt32() });
        Assert.Equal(980, Balance(app, "Main"));
    }

    [Fact]
    public void Incomes()
    {
        using var app = new TestApp();
        app.SetUpWithAccount();
        app.Ok("incomes.add", new { amount = 2000, sourceName = "Salary", accountName = "Main", date = "2026-05-01", description = "May salary" });
        app.Ok("incomes.add", new { amount = 300, sourceName = "Freelance", accountName = "Main", date = "2026-04-15" });
        // Both incomes add to Main, 1000 + 2000 + 300 = 3300, and deleting the May salary later
        // leaves 1300.
        Assert.Equal(3300, Balance(app, "Main"));

        var may = app.Data("incomes.getForPeriodDates", new { startDate = "2026-05-01", endDate = "2026-05-31" });
        Assert.Equal(["Salary"], Names(may, "source"));
        Assert.Equal(["Freelance"], Names(app.Data("incomes.getForPeriodMonths", new { months = new[] { new { month = 4, year = 2026 } } }), "source"));

        app.Ok("incomes.delete", new { id = may[0].GetProperty("id").GetInt32() });
        Assert.Equal(1300, Balance(app, "Main"));
    }

    [Fact]
    public void TransfersAndCurrencyExchange()
    {
        using var app = new TestApp();
        app.SetUpWithAccount();
        app.Ok("currencies.add", new { code = "USD", name = "US Dollar" });
        app.Ok("accounts.add", new { accountName = "Savings", currency = "EUR" });
        app.Ok("accounts.add", new { accountName = "Dollars", currency = "USD" });

        app.Ok("transfers.transfer", new { fromAccount = "Main", toAccount = "Savings", amount = 200, date = "2026-05-05" });
        app.Ok("transfers.exchange", new { fromAccount = "Main", toAccount = "Dollars", amount = 100, conversionRate = 0.8, date = "2026-05-06" });
        // A transfer moves the amount unchanged, while an exchange credits amount / rate, so 100 /
        // 0.8 = 125 USD; Main keeps 1000 - 200 - 100 = 700.
        Assert.Equal([700, 200, 125], new[] { "Main", "Savings", "Dollars" }.Select(a => Balance(app, a)));

        var range = new { startDate = "2026-05-01", endDate = "2026-05-31" };
        var transfers = app.Data("transfers.getTransfers", range);
        Assert.Equal(["Savings"], Names(transfers, "toAccount"));
        // The transfer is not the latest movement on Main, so it cannot be reverted while the
        // exchange stands.
        Assert.False(transfers[0].GetProperty("canRevert").GetBoolean());
        var exchanges = app.Data("transfers.getCurrencyExchanges", range);
        // The converted amount is shown as text with one decimal place and the target currency.
        Assert.Equal("125.0 (USD)", exchanges[0].GetProperty("convertedAmount").GetString());

        // Deletes have to go newest first: the exchange, then the transfer, which brings Main back
        // to 1000.
        Assert.Contains("most recent", TestApp.Error(app.Send("transfers.delete", new { id = transfers[0].GetProperty("id").GetInt32() })));
        app.Ok("transfers.delete", new { id = exchanges[0].GetProperty("id").GetInt32() });
        app.Ok("transfers.delete", new { id = transfers[0].GetProperty("id").GetInt32() });
        Assert.Equal(1000, Balance(app, "Main"));
    }

    [Fact]
    public void LoansSchedulesAndPayments()
    {
        using var app = new TestApp();
        app.SetUpWithAccount();
        app.Ok("loans.add", new { loanName = "Bike", loanAmount = 600, interestRate = 0, currency = "EUR", startDate = "2026-01-01", dueDate = "2026-12-01" });
        // The import accepts lowercase eur, and reports the new loan id and how many schedule rows
        // it inserted.
        var imported = app.Data("loans.importWithSchedule", new
        {
            loanName = "Car", loanAmount = 1000, interestRate = 2.5, currency = "eur", startDate = "2026-05-01", dueDate = "2026-07-01",
            schedule = new[] { new { rowNumber = 1, dueDate = "2026-06-01", amountDue = 500 }, new { rowNumber = 2, dueDate = "2026-07-01", amountDue = 500 } }
        });
        Assert.Equal(2, imported.GetProperty("insertedScheduleCount").GetInt32());
        var carId = imported.GetProperty("loanId").GetInt32();
        Assert.Equal(["Bike", "Car"], Names(app.Data("loans.getAll"), "loanName"));

        // A third schedule row is added and then removed, using the id read back from the
        // schedule.
        app.Ok("loans.addSchedule", new { loanId = carId, dueDate = "2026-08-01", amountDue = 10 });
        var schedule = app.Data("loans.getSchedule", new { loanId = carId });
        Assert.Equal(3, schedule.GetArrayLength());
        app.Ok("loans.deleteSchedule", new { id = schedule[2].GetProperty("id").GetInt32() });

        // accountId 1 is Main, as the payment row's accountName confirms, and paying 500 leaves
        // 500.
        app.Ok("loans.addPayment", new { loanId = carId, accountId = 1, paymentAmount = 500, paymentDate = "2026-06-01" });
        Assert.Equal(500, Balance(app, "Main"));
        // A loan with a recorded payment cannot be deleted; removing the payment first puts the
        // 500 back and lets the loan go.
        Assert.Contains("recorded payment", TestApp.Error(app.Send("loans.delete", new { id = carId })));
        var payments = app.Data("loans.getPayments", new { loanId = carId });
        Assert.Equal("Main", payments[0].GetProperty("accountName").GetString());

        app.Ok("loans.deletePayment", new { id = payments[0].GetProperty("id").GetInt32() });
        app.Ok("loans.delete", new { id = carId });
        Assert.Equal(1000, Balance(app, "Main"));
        Assert.Equal(["Bike"], Names(app.Data("loans.getAll"), "loanName"));
    }

    [Fact]
    public void BudgetsWithPlannedIncomesAndExpenses()
    {
        using var app = new TestApp();
        app.SetUpWithAccount();
        app.Ok("categories.add", new { name = "Food" });
        app.Ok("incomeSources.add", new { name = "Salary" });
        // budgets.create returns the new id, and a second budget for the same month and year is
        // refused even without a currency.
        var budgetId = app.Data("budgets.create", new { month = 5, year = 2026, currency = "EUR" }).GetProperty("id").GetInt32();
        Assert.Contains("already exists", TestApp.Error(app.Send("budgets.create", new { month = 5, year = 2026 })));
        app.Ok("budgets.create", new { month = 6, year = 2026 });

        Assert.Equal(2, app.Data("budgets.getAll").GetArrayLength());
        // The period filter returns only the June budget.
        Assert.Equal(1, app.Data("budgets.getForPeriod", new { months = new[] { new { month = 6, year = 2026 } } }).GetArrayLength());

        // Planned lines attach to a budget by its id and are read back with their source and
        // category names.
        app.Ok("budgets.addPlannedIncome", new { budgetId, incomeSourceName = "Salary", amount = 2000 });
        app.Ok("budgets.addPlannedExpense", new { budgetId, expenseCategory = "Food", amount = 400 });
        var incomes = app.Data("budgets.getIncomes", new { budgetId });
        var expenses = app.Data("budgets.getExpenses", new { budgetId });
        Assert.Equal(["Salary"], Names(incomes, "sourceName"));
        Assert.Equal(["Food"], Names(expenses, "categoryName"));

        app.Ok("budgets.deletePlannedIncome", new { id = incomes[0].GetProperty("id").GetInt32() });
        app.Ok("budgets.deletePlannedExpense", new { id = expenses[0].GetProperty("id").GetInt32() });
        // Once the budget is deleted, no planned lines remain for its id, and only the June budget
        // is left.
        app.Ok("budgets.delete", new { id = budgetId });
        Assert.Equal(0, app.Data("budgets.getIncomes", new { budgetId }).GetArrayLength() + app.Data("budgets.getExpenses", new { budgetId }).GetArrayLength());
        Assert.Equal(1, app.Data("budgets.getAll").GetArrayLength());
    }

    [Fact]
    public void RecurringPaymentsDueTodayAndInTheNextThreeDays()
    {
        using var app = new TestApp();
        app.SetUpWithAccount();
        // With the clock on day 17, Rent (day 17) is due today, Gym (day 19) falls in the next
        // three days, and Later (day 25) is in neither list.
        app.Ok("recurring.add", new { name = "Rent", amount = 700, currency = "EUR", dueDay = 17, accountName = "Main" });
        app.Ok("recurring.add", new { name = "Gym", amount = 30, currency = "EUR", dueDay = 19 });
        app.Ok("recurring.add", new { name = "Later", amount = 5, currency = "EUR", dueDay = 25 });

        var all = app.Data("recurring.getAll");
        // A recurring payment without an account lists its account as Unknown.
        Assert.Equal(["Main", "Unknown", "Unknown"], Names(all, "accountName"));
        Assert.Equal(["Rent"], Names(app.Data("recurring.getDue"), "name"));
        Assert.Equal(["Gym"], Names(app.Data("recurring.getUpcoming3Days"), "name"));

        // Deleting Rent empties the due list.
        app.Ok("recurring.delete", new { id = all[0].GetProperty("id").GetInt32() });
        Assert.Equal(0, app.Data("recurring.getDue").GetArrayLength());
    }

    [Fact]
    public void DashboardShowsThisMonth()
    {
        using var app = new TestApp();
        app.SetUpWithAccount();
        app.Ok("incomes.add", new { amount = 2000, sourceName = "Salary", accountName = "Main", date = "2026-05-01" });
        app.Ok("transactions.add", new { amount = 500, categoryName = "Food", accountName = "Main", date = "2026-05-10" });

        // The EUR total is 1000 + 2000 - 500 = 2500, and the savings rate is (2000 - 500) / 2000 =
        // 75 percent.
        var dashboard = app.Data("reports.getDashboardData");

        Assert.Equal("2026-05-17", dashboard.GetProperty("refreshedAt").GetString());
        Assert.Equal(2500, dashboard.GetProperty("accountsByCurrency")[0].GetProperty("total").GetDouble());
        Assert.Equal(75, dashboard.GetProperty("currentMonth").GetProperty("savingsRate").GetDouble());
        Assert.Equal(2, dashboard.GetProperty("latestOperations").GetArrayLength());
    }

    [Fact]
    public void ReportsOnTheSeededDemo()
    {
        using var app = new TestApp();
        // The demo workspace is seeded, so these reports run on known data.
        app.Ok("auth.openDemoWorkspace");
        var range = new { startDate = "2026-05-01", endDate = "2026-05-31" };

        var plan = app.Data("reports.compareBudgetVsFact", new { year = 2026 });
        // The fifth row of the yearly plan report has a planned Groceries figure of 650.
        Assert.Equal(650, plan[4].GetProperty("plannedExpensesByCategory").GetProperty("Groceries").GetDouble());
        var dynamic = app.Data("reports.getDynamicReportData", new { year = 2026 });
        // For the same year the dynamic report returns exactly the same JSON as the plan
        // comparison.
        Assert.Equal(plan.ToString(), dynamic.ToString());

        var turnover = app.Data("reports.getAccountTurnover", range);
        // Each figure is rounded on its own, so closing may differ from opening + debit - credit by 1.
        Assert.All(turnover.EnumerateArray(), row => Assert.InRange(
            row.GetProperty("openingBalance").GetDouble() + row.GetProperty("debit").GetDouble() - row.GetProperty("credit").GetDouble()
                - row.GetProperty("closingBalance").GetDouble(), -1, 1));
        // Account 1's statement lists transfers out as their own type.
        var statement = app.Data("reports.getAccountStatement", new { accountId = 1, range.startDate, range.endDate });
        Assert.Contains(statement.EnumerateArray(), op => op.GetProperty("type").GetString() == "Transfer Out");
        var interaccount = app.Data("reports.getInteraccountTurnover", new { accountId = 1, range.startDate, range.endDate });
        // Counterpart accounts are named with their currency in brackets.
        Assert.Equal(["Savings (EUR)", "Cash Wallet (GBP)"], Names(interaccount, "accountName"));
        // The figures are in account 1's currency, the GBP counterpart included.
        Assert.Equal(["EUR", "EUR"], Names(interaccount, "currency"));

        // Nothing is due on the clock's day; the loan row three days ahead is upcoming, and it
        // becomes due once the clock moves three days.
        Assert.Equal(0, app.Data("reports.getDueLoanPayments").GetArrayLength());
        Assert.Equal(["2026-05-20"], Names(app.Data("reports.getUpcoming3DaysLoanPayments"), "dueDate"));
        app.Clock.UtcNow = app.Clock.UtcNow.AddDays(3);
        Assert.Equal(["Demo Laptop Installment"], Names(app.Data("reports.getDueLoanPayments"), "loanName"));
    }

    [Fact]
    public void Settings()
    {
        using var app = new TestApp();
        app.SetUp();
        // A key that was never set reads as JSON null.
        Assert.Equal(JsonValueKind.Null, app.Data("settings.get", new { key = "theme" }).ValueKind);

        app.Ok("settings.set", new { key = "theme", value = "dark" });
        // The second set overwrites the first, and both get and getAll return the latest value.
        app.Ok("settings.set", new { key = "theme", value = "light" });

        Assert.Equal("light", app.Data("settings.get", new { key = "theme" }).GetString());
        Assert.Equal("light", app.Data("settings.getAll").GetProperty("theme").GetString());
    }
}

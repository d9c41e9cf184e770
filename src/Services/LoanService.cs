/*
 * Loans, their payment schedules and their payments are stored and queried through one
 * AppDbContext, with each public method taking a JSON request and returning an anonymous object
 * that carries a success flag plus data, a message or an error. Adding a payment lowers both the
 * loan's outstanding amount and the paying account's balance, and deleting one raises both again.
 * Loans and schedule items cannot be deleted while the loan has payments. The import path first
 * validates the loan and all schedule rows, collecting every problem with a row number and field.
 * Only when no problems are found does it insert the loan and its rows inside one transaction.
 */
using System.Text.Json;
using Backend.Data;
using Backend.Models;
using Microsoft.EntityFrameworkCore;
using System.Globalization;

namespace Backend.Services;

public class LoanService
{
    /// <summary>
    /// Every method stages its changes on this context and persists them with a single
    /// SaveChangesAsync, except the import, which saves twice inside a transaction.
    /// </summary>
    private readonly AppDbContext _db;

    public LoanService(AppDbContext db)
    {
        _db = db;
    }

    public async Task<object> GetAllAsync()
    {
        // Rows come back ordered by Id and projected to the listed fields only, so related
        // payments and schedules are not loaded.
        var loans = await _db.Loans.OrderBy(l => l.Id)
            .Select(l => new { l.Id, l.LoanName, l.LoanAmount, l.OutstandingAmount, l.InterestRate, l.Currency, l.StartDate, l.DueDate })
            .ToListAsync();
        return new { success = true, data = loans };
    }

    public async Task<object> AddAsync(JsonElement data)
    {
        // Unlike the import path, nothing is collected here: GetProperty throws when a field is
        // missing and GetDouble or GetString throw on the wrong JSON kind, so malformed requests
        // surface as exceptions rather than error objects.
        var loanAmount = data.GetProperty("loanAmount").GetDouble();
        // A missing or null outstandingAmount defaults to the full loan amount; any problem object
        // is returned to the caller as the response, and the tuple's amount is then unused.
        var (outstandingAmount, outstandingProblem) = ReadOptionalOutstandingAmount(data, loanAmount);
        if (outstandingProblem is not null) return outstandingProblem;

        var loan = new Loan
        {
            LoanName = data.GetProperty("loanName").GetString()!,
            LoanAmount = loanAmount,
            OutstandingAmount = outstandingAmount,
            InterestRate = data.GetProperty("interestRate").GetDouble(),
            Currency = data.GetProperty("currency").GetString()!,
            StartDate = data.GetProperty("startDate").GetString()!,
            DueDate = data.GetProperty("dueDate").GetString()!,
        };

        _db.Loans.Add(loan);
        await _db.SaveChangesAsync();
        return new { success = true, message = "Loan added." };
    }

    public async Task<object> ImportWithScheduleAsync(JsonElement data)
    {
        // Every field is read even after earlier failures, so one response can list all problems;
        // loan-level fields are reported against row 1.
        var errors = new List<LoanImportValidationError>();
        var loanName = ReadRequiredString(data, "loanName", 1, "loanName", errors);
        var loanAmount = ReadPositiveDouble(data, "loanAmount", 1, "loanAmount", "Principal amount", errors);
        var interestRate = ReadNonNegativeDouble(data, "interestRate", 1, "interestRate", "Interest rate", errors);
        // ReadRequiredString returns an empty string on failure, so upper-casing is always safe
        // here.
        var currency = ReadRequiredString(data, "currency", 1, "currency", errors).ToUpperInvariant();
        var startDate = ReadIsoDate(data, "startDate", 1, "startDate", "Start date", errors);
        var dueDate = ReadIsoDate(data, "dueDate", 1, "dueDate", "Due date", errors);
        var outstandingAmount = ReadOptionalNonNegativeDouble(data, "outstandingAmount", 1, "outstandingAmount", "Current outstanding", errors);

        // The dates are compared only when both parsed, so an unparseable date yields its format
        // error and not a second ordering error.
        if (startDate is not null && dueDate is not null && dueDate < startDate)
            errors.Add(new LoanImportValidationError(1, "dueDate", "Loan due date must not be before loan start date."));

        // Missing or invalid amounts come back as NaN, which the IsFinite guard skips; for example
        // a principal of 1000 with an outstanding amount of 1200 adds this error.
        if (double.IsFinite(loanAmount) && outstandingAmount is not null && outstandingAmount > loanAmount)
            errors.Add(new LoanImportValidationError(1, "outstandingAmount", "Current outstanding must not exceed principal amount."));

        // The database lookup is skipped when the currency is blank because that error is already
        // recorded; the match is exact against Code after upper-casing.
        if (!string.IsNullOrWhiteSpace(currency)
            && !await _db.Currencies.AnyAsync(c => c.Code == currency))
        {
            errors.Add(new LoanImportValidationError(
                1,
                "currency",
                $"Currency '{currency}' is not in the allowed list. Add it in Settings first."));
        }

        // The count taken before reading the schedule lets the next check see whether schedule
        // reading added errors of its own. An empty array adds none, so it gets the "at least one
        // row" error. A schedule whose rows all failed already has per-row errors and gets no
        // extra one.
        var validationErrorCount = errors.Count;
        var scheduleRows = ReadScheduleRows(data, errors);
        if (scheduleRows.Count == 0 && !errors.Skip(validationErrorCount).Any())
            errors.Add(new LoanImportValidationError(1, "schedule", "At least one schedule row is required."));

        // Any error stops the import before anything is written.
        if (errors.Count > 0)
        {
            return new
            {
                success = false,
                error = "Loan import validation failed.",
                data = new { errors },
            };
        }

        // The loan insert and the schedule insert commit together; if the second save throws, the
        // transaction is disposed without a commit and the loan row is rolled back.
        await using var transaction = await _db.Database.BeginTransactionAsync();
        var loan = new Loan
        {
            LoanName = loanName,
            LoanAmount = loanAmount,
            OutstandingAmount = outstandingAmount ?? loanAmount,
            InterestRate = interestRate,
            Currency = currency,
            StartDate = FormatIsoDate(startDate!.Value),
            DueDate = FormatIsoDate(dueDate!.Value),
        };

        _db.Loans.Add(loan);
        // This first save runs before the rows are built, so that loan.Id holds the stored key the
        // schedule rows reference.
        await _db.SaveChangesAsync();

        _db.LoanPaymentSchedules.AddRange(scheduleRows.Select(row => new LoanPaymentSchedule
        {
            LoanId = loan.Id,
            DueDate = FormatIsoDate(row.DueDate),
            AmountDue = row.AmountDue,
        }));
        await _db.SaveChangesAsync();

        await transaction.CommitAsync();
        return new
        {
            success = true,
            message = "Loan and schedule imported.",
            data = new
            {
                loanId = loan.Id,
                insertedLoanCount = 1,
                insertedScheduleCount = scheduleRows.Count,
            },
        };
    }

    /// <summary>
    /// The request must carry an integer id; a loan with recorded payments is refused, because
    /// those payments changed account balances that only deleting each payment restores.
    /// </summary>
    public async Task<object> DeleteAsync(JsonElement data)
    {
        var id = data.GetProperty("id").GetInt32();
        var loan = await _db.Loans.FindAsync(id);
        if (loan == null)
            return new { success = false, error = "Loan not found." };

        var paymentCount = await _db.LoanPayments.CountAsync(payment => payment.LoanId == id);
        if (paymentCount > 0)
        {
            // For example, a count of 1 reads "1 recorded payment" and 3 reads "3 recorded
            // payments".
            var paymentLabel = paymentCount == 1 ? "payment" : "payments";
            return new
            {
                success = false,
                error =
                    $"Cannot delete this loan while it has {paymentCount} recorded {paymentLabel}. "
                    + "Delete each payment first to restore the related account balances.",
            };
        }

        _db.Loans.Remove(loan);
        await _db.SaveChangesAsync();
        return new { success = true, message = "Loan deleted." };
    }

    public async Task<object> GetScheduleAsync(JsonElement data)
    {
        var loanId = data.GetProperty("loanId").GetInt32();
        // DueDate is a string, so ordering is lexical; that matches calendar order for values in
        // yyyy-MM-dd form.
        var items = await _db.LoanPaymentSchedules.Where(p => p.LoanId == loanId).OrderBy(p => p.DueDate)
            .Select(p => new { p.Id, p.DueDate, p.AmountDue })
            .ToListAsync();
        return new { success = true, data = items };
    }

    public async Task<object> AddScheduleAsync(JsonElement data)
    {
        // The values are stored as the request gives them; GetProperty throws when loanId, dueDate
        // or amountDue is absent.
        _db.LoanPaymentSchedules.Add(new LoanPaymentSchedule
        {
            LoanId = data.GetProperty("loanId").GetInt32(),
            DueDate = data.GetProperty("dueDate").GetString()!,
            AmountDue = data.GetProperty("amountDue").GetDouble(),
        });
        await _db.SaveChangesAsync();
        return new { success = true, message = "Loan schedule payment added." };
    }

    public async Task<object> DeleteScheduleAsync(JsonElement data)
    {
        var id = data.GetProperty("id").GetInt32();
        var item = await _db.LoanPaymentSchedules.FindAsync(id);
        if (item is null)
            return new { success = false, error = "Schedule item not found." };

        // The check looks at payments on the whole loan that owns the item, not at anything tied
        // to this item.
        var hasPayments = await _db.LoanPayments.AnyAsync(payment => payment.LoanId == item.LoanId);
        if (hasPayments)
            return new { success = false, error = "Cannot delete a schedule item while the loan has recorded payments. Delete each payment first." };

        _db.LoanPaymentSchedules.Remove(item);
        await _db.SaveChangesAsync();
        return new { success = true, message = "Loan schedule payment deleted." };
    }

    public async Task<object> GetPaymentsAsync(JsonElement data)
    {
        var loanId = data.GetProperty("loanId").GetInt32();
        // Payments are listed newest date first; AccountName and AccountCurrency are null when the
        // payment has no linked account.
        var items = await _db.LoanPayments.Include(p => p.Account).Where(p => p.LoanId == loanId).OrderByDescending(p => p.PaymentDate)
            .Select(p => new
            {
                p.Id,
                p.PaymentDate,
                p.PaymentAmount,
                p.AccountId,
                AccountName = p.Account != null ? p.Account.AccountName : null,
                AccountCurrency = p.Account != null ? p.Account.Currency : null,
            })
            .ToListAsync();
        return new { success = true, data = items };
    }

    public async Task<object> AddPaymentAsync(JsonElement data)
    {
        var loanId = data.GetProperty("loanId").GetInt32();
        var amount = data.GetProperty("paymentAmount").GetDouble();
        // A non-null result from the amount check is returned as the response before any lookups
        // run.
        var amountProblem = MoneyValidation.RequirePositiveAmount(amount, "Loan payment amount");
        if (amountProblem is not null) return amountProblem;

        // A missing or null accountId is rejected with an error object, while a present
        // non-integer value makes GetInt32 throw.
        if (!data.TryGetProperty("accountId", out var accountElement) || accountElement.ValueKind == JsonValueKind.Null)
            return new { success = false, error = "Payment account is required." };
        var accountId = accountElement.GetInt32();
        var loan = await _db.Loans.FindAsync(loanId);
        if (loan == null)
            return new { success = false, error = "Loan not found." };

        var account = await _db.Accounts.FindAsync(accountId);
        if (account == null)
            return new { success = false, error = "Payment account not found." };
        if (!account.IsActive)
            return new { success = false, error = $"Account '{account.AccountName}' is archived." };
        // Currency codes are compared ignoring case, so "usd" and "USD" match.
        if (!string.Equals(account.Currency, loan.Currency, StringComparison.OrdinalIgnoreCase))
            return new
            {
                success = false,
                error = $"Payment account currency ({account.Currency}) must match loan currency ({loan.Currency}).",
            };

        // An amount equal to the outstanding amount is allowed and brings it to 0. With
        // outstanding 500, balance 300 and amount 400, this check passes and the balance check
        // below fails.
        if (amount > loan.OutstandingAmount)
            return new { success = false, error = "Payment amount cannot exceed outstanding balance." };
        if (amount > account.Balance)
            return new { success = false, error = "Insufficient balance" };

        _db.LoanPayments.Add(new LoanPayment
        {
            LoanId = loanId,
            AccountId = accountId,
            PaymentDate = data.GetProperty("paymentDate").GetString()!,
            PaymentAmount = amount,
        });
        // The new payment row and both balance changes are tracked together and persisted by the
        // single save that follows.
        loan.OutstandingAmount -= amount;
        account.Balance -= amount;
        await _db.SaveChangesAsync();
        return new { success = true, message = "Payment added, account balance updated, and loan updated." };
    }

    public async Task<object> DeletePaymentAsync(JsonElement data)
    {
        var id = data.GetProperty("id").GetInt32();
        // Including Account lets the balance be restored through the navigation below.
        var payment = await _db.LoanPayments.Include(p => p.Account).FirstOrDefaultAsync(p => p.Id == id);
        if (payment == null)
            return new { success = false, error = "Payment not found." };

        // The latest payment is chosen by PaymentDate and then by Id, so with two payments on the
        // same date, ids 4 and 7, only 7 can be deleted. FirstAsync cannot find an empty set
        // because the payment itself belongs to this loan.
        var latestPaymentId = await _db.LoanPayments
            .Where(candidate => candidate.LoanId == payment.LoanId)
            .OrderByDescending(candidate => candidate.PaymentDate)
            .ThenByDescending(candidate => candidate.Id)
            .Select(candidate => candidate.Id)
            .FirstAsync();
        if (payment.Id != latestPaymentId)
            return new { success = false, error = "Only the latest payment by date can be deleted." };

        // When the loan no longer exists, only the account balance is restored.
        var loan = await _db.Loans.FindAsync(payment.LoanId);
        if (loan != null)
            loan.OutstandingAmount += payment.PaymentAmount;
        // Use navigation to avoid EF identity clash when Account is already tracked.
        if (payment.Account != null)
            payment.Account.Balance += payment.PaymentAmount;
        _db.LoanPayments.Remove(payment);
        await _db.SaveChangesAsync();
        return new { success = true, message = "Payment deleted, account balance restored, and loan updated." };
    }

    /// <summary>
    /// Returns the amount to store together with an error object; on any error the amount is the
    /// principal, and the caller ignores it.
    /// </summary>
    private static (double Amount, object? Problem) ReadOptionalOutstandingAmount(JsonElement data, double loanAmount)
    {
        if (!data.TryGetProperty("outstandingAmount", out var valueElement) || valueElement.ValueKind == JsonValueKind.Null)
            return (loanAmount, null);

        var value = ReadDoubleValue(valueElement);
        if (value is null)
            return (loanAmount, new { success = false, error = "Current outstanding must be a valid number." });
        if (value.Value < 0)
            return (loanAmount, new { success = false, error = "Current outstanding must not be negative." });
        if (value.Value > loanAmount)
            return (loanAmount, new { success = false, error = "Current outstanding must not exceed principal amount." });

        return (value.Value, null);
    }

    /// <summary>
    /// Each array element is validated on its own, with errors tagged by the element's rowNumber. A
    /// row is kept only when both its date and its amount are valid, and a missing or non-array
    /// schedule records a single error.
    /// </summary>
    private static IReadOnlyList<LoanScheduleImportRow> ReadScheduleRows(
        JsonElement data,
        List<LoanImportValidationError> errors)
    {
        var rows = new List<LoanScheduleImportRow>();
        if (!data.TryGetProperty("schedule", out var scheduleElement) || scheduleElement.ValueKind != JsonValueKind.Array)
        {
            errors.Add(new LoanImportValidationError(1, "schedule", "Schedule rows are required."));
            return rows;
        }

        foreach (var rowElement in scheduleElement.EnumerateArray())
        {
            var rowNumber = ReadRowNumber(rowElement);
            var dueDate = ReadIsoDate(rowElement, "dueDate", rowNumber, "dueDate", "Schedule due date", errors);
            var amountDue = ReadPositiveDouble(
                rowElement,
                "amountDue",
                rowNumber,
                "amountDue",
                "Schedule amount due",
                errors);
            // This repeats the positivity test because ReadPositiveDouble returns the value even
            // after recording an error for it.
            if (dueDate is not null && double.IsFinite(amountDue) && amountDue > 0)
                rows.Add(new LoanScheduleImportRow(rowNumber, dueDate.Value, amountDue));
        }

        return rows;
    }

    /// <summary>
    /// Row numbers come from the request; a missing, non-numeric, non-integer or non-positive value
    /// falls back to 1, so a value of 0 or the string "3" reports as row 1.
    /// </summary>
    private static int ReadRowNumber(JsonElement rowElement)
    {
        return rowElement.TryGetProperty("rowNumber", out var rowNumberElement)
               && rowNumberElement.ValueKind == JsonValueKind.Number
               && rowNumberElement.TryGetInt32(out var rowNumber)
               && rowNumber > 0
            ? rowNumber
            : 1;
    }

    /// <summary>
    /// Non-string values are turned into text with ToString, so a number 42 becomes "42"; blank
    /// text counts as missing, and the result is trimmed.
    /// </summary>
    private static string ReadRequiredString(
        JsonElement data,
        string propertyName,
        int rowNumber,
        string field,
        List<LoanImportValidationError> errors)
    {
        if (!data.TryGetProperty(propertyName, out var valueElement) || valueElement.ValueKind == JsonValueKind.Null)
        {
            errors.Add(new LoanImportValidationError(rowNumber, field, $"{field} is required."));
            return string.Empty;
        }

        var value = valueElement.ValueKind == JsonValueKind.String
            ? valueElement.GetString()
            : valueElement.ToString();
        if (string.IsNullOrWhiteSpace(value))
        {
            errors.Add(new LoanImportValidationError(rowNumber, field, $"{field} is required."));
            return string.Empty;
        }

        return value.Trim();
    }

    /// <summary>
    /// Missing or invalid input gives NaN with one error; only finite values get the positivity
    /// test, so each field reports at most one error.
    /// </summary>
    private static double ReadPositiveDouble(
        JsonElement data,
        string propertyName,
        int rowNumber,
        string field,
        string label,
        List<LoanImportValidationError> errors)
    {
        var value = ReadDouble(data, propertyName, rowNumber, field, label, errors);
        if (double.IsFinite(value) && value <= 0)
            errors.Add(new LoanImportValidationError(rowNumber, field, $"{label} must be greater than 0."));
        return value;
    }

    private static double ReadNonNegativeDouble(
        JsonElement data,
        string propertyName,
        int rowNumber,
        string field,
        string label,
        List<LoanImportValidationError> errors)
    {
        var value = ReadDouble(data, propertyName, rowNumber, field, label, errors);
        if (double.IsFinite(value) && value < 0)
            errors.Add(new LoanImportValidationError(rowNumber, field, $"{label} must not be negative."));
        return value;
    }

    /// <summary>
    /// An absent or null value returns null with no error, unlike ReadDouble; a negative value
    /// records an error but is still returned, while an invalid one returns null.
    /// </summary>
    private static double? ReadOptionalNonNegativeDouble(
        JsonElement data,
        string propertyName,
        int rowNumber,
        string field,
        string label,
        List<LoanImportValidationError> errors)
    {
        if (!data.TryGetProperty(propertyName, out var valueElement) || valueElement.ValueKind == JsonValueKind.Null)
            return null;

        var value = ReadDouble(data, propertyName, rowNumber, field, label, errors);
        if (double.IsFinite(value) && value < 0)
            errors.Add(new LoanImportValidationError(rowNumber, field, $"{label} must not be negative."));
        return double.IsFinite(value) ? value : null;
    }

    /// <summary>
    /// NaN is the failure marker the callers test with double.IsFinite.
    /// </summary>
    private static double ReadDouble(
        JsonElement data,
        string propertyName,
        int rowNumber,
        string field,
        string label,
        List<LoanImportValidationError> errors)
    {
        if (!data.TryGetProperty(propertyName, out var valueElement) || valueElement.ValueKind == JsonValueKind.Null)
        {
            errors.Add(new LoanImportValidationError(rowNumber, field, $"{label} is required."));
            return double.NaN;
        }

        var value = ReadDoubleValue(valueElement);
        if (value is null)
        {
            errors.Add(new LoanImportValidationError(rowNumber, field, $"{label} must be a valid number."));
            return double.NaN;
        }

        return value.Value;
    }

    /// <summary>
    /// Accepts JSON numbers or numeric strings parsed in the invariant culture with thousands
    /// separators, so "1,250.50" gives 1250.5. Non-finite results are rejected, so every non-null
    /// return is finite.
    /// </summary>
    private static double? ReadDoubleValue(JsonElement valueElement)
    {
        if (valueElement.ValueKind == JsonValueKind.Number)
            return valueElement.TryGetDouble(out var number) && double.IsFinite(number) ? number : null;

        return valueElement.ValueKind == JsonValueKind.String
               && double.TryParse(
                   valueElement.GetString()?.Trim() ?? string.Empty,
                   NumberStyles.Float | NumberStyles.AllowThousands,
                   CultureInfo.InvariantCulture,
                   out var parsed)
               && double.IsFinite(parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Parsing is exact on yyyy-MM-dd, and the formatted result must equal the trimmed input. Text
    /// that parses but is written differently, such as a month without its leading zero, therefore
    /// fails this comparison and is reported as a format error.
    /// </summary>
    private static DateOnly? ReadIsoDate(
        JsonElement data,
        string propertyName,
        int rowNumber,
        string field,
        string label,
        List<LoanImportValidationError> errors)
    {
        if (!data.TryGetProperty(propertyName, out var valueElement) || valueElement.ValueKind == JsonValueKind.Null)
        {
            errors.Add(new LoanImportValidationError(rowNumber, field, $"{label} is required."));
            return null;
        }

        var value = valueElement.ValueKind == JsonValueKind.String
            ? valueElement.GetString()?.Trim() ?? string.Empty
            : valueElement.ToString().Trim();
        if (!DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            || FormatIsoDate(date) != value)
        {
            errors.Add(new LoanImportValidationError(rowNumber, field, $"{label} must be an ISO date in yyyy-MM-dd format."));
            return null;
        }

        return date;
    }

    /// <summary>
    /// Absent or null gives null with no error; a positive integer is accepted from a JSON number
    /// or a numeric string, and anything else, such as "0", records an error and gives null.
    /// </summary>
    private static int? ReadOptionalInt(
        JsonElement data,
        string propertyName,
        int rowNumber,
        string field,
        List<LoanImportValidationError> errors)
    {
        if (!data.TryGetProperty(propertyName, out var valueElement) || valueElement.ValueKind == JsonValueKind.Null)
            return null;

        if (valueElement.ValueKind == JsonValueKind.Number
            && valueElement.TryGetInt32(out var number)
            && number > 0)
            return number;

        if (valueElement.ValueKind == JsonValueKind.String
            && int.TryParse(valueElement.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            && parsed > 0)
            return parsed;

        errors.Add(new LoanImportValidationError(rowNumber, field, $"{field} must be a positive integer."));
        return null;
    }

    /// <summary>
    /// One validated schedule row; the date is parsed and the amount is finite and positive.
    /// </summary>
    private sealed record LoanScheduleImportRow(int RowNumber, DateOnly DueDate, double AmountDue);

    /// <summary>
    /// One validation problem as sent back in the failure response, identified by row number and
    /// field name.
    /// </summary>
    private sealed record LoanImportValidationError(int RowNumber, string Field, string Message);

    /// <summary>
    /// The invariant culture keeps the stored text in yyyy-MM-dd form whatever the server culture
    /// is, which the string ordering of due dates relies on.
    /// </summary>
    private static string FormatIsoDate(DateOnly date) =>
        date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

}

/*
 * Computes due dates for recurring payments that are yearly (the word "yearly" in any case) or
 * monthly (anything else). Monthly dates use DueDay and skip months that lack that day. Yearly
 * dates use the start date's month with DueDay clamped into it, so they need a parseable
 * StartDate. Each candidate is filtered by StartDate and EndDate, which are reparsed on every use
 * and ignored when unparseable.
 */
using System.Linq;
using Backend.Models;

namespace Backend.Services;

internal static class RecurringPaymentSchedule
{
    /// <summary>
    /// Only the reference date's own month or year is tried, with no further search. Example:
    /// DueDay 31 with an April reference gives null.
    /// </summary>
    public static DateTime? GetCurrentPeriodOccurrence(RecurringPayment payment, DateTime referenceDate)
    {
        var occurrence = IsYearly(payment)
            ? CreateYearlyOccurrence(payment, referenceDate.Year)
            : CreateMonthlyOccurrence(referenceDate.Year, referenceDate.Month, payment.DueDay);

        return occurrence != null && IsWithinBounds(payment, occurrence.Value)
            ? occurrence.Value.Date
            : null;
    }

    public static DateTime? GetNextOccurrenceOnOrAfter(RecurringPayment payment, DateTime referenceDate)
    {
        return IsYearly(payment)
            ? GetNextYearlyOccurrenceOnOrAfter(payment, referenceDate.Date)
            : GetNextMonthlyOccurrenceOnOrAfter(payment, referenceDate.Date);
    }

    private static DateTime? GetNextYearlyOccurrenceOnOrAfter(RecurringPayment payment, DateTime referenceDate)
    {
        if (!DateTime.TryParse(payment.StartDate, out var startDate))
            return null;

        // The search begins at the later of the start date and the reference date.
        var searchStart = startDate.Date > referenceDate ? startDate.Date : referenceDate;

        // Two years are enough, because if this year's date precedes searchStart, next year's date
        // cannot.
        for (var year = searchStart.Year; year <= searchStart.Year + 1; year++)
        {
            var occurrence = CreateYearlyOccurrence(payment, year);
            if (occurrence == null || occurrence.Value.Date < searchStart || !IsWithinBounds(payment, occurrence.Value))
                continue;

            return occurrence.Value.Date;
        }

        return null;
    }

    private static DateTime? GetNextMonthlyOccurrenceOnOrAfter(RecurringPayment payment, DateTime referenceDate)
    {
        var searchStart = referenceDate;
        // An unparseable start date leaves the search starting at the reference date.
        if (DateTime.TryParse(payment.StartDate, out var startDate) && startDate.Date > searchStart)
        {
            searchStart = startDate.Date;
        }

        var candidateMonth = new DateTime(searchStart.Year, searchStart.Month, 1);
        // Thirteen months are tried. Example: DueDay 31 searched from 2 April fails April (30
        // days) and returns 31 May. A DueDay above 31 returns null after all thirteen.
        for (var i = 0; i <= 12; i++)
        {
            var current = candidateMonth.AddMonths(i);
            var occurrence = CreateMonthlyOccurrence(current.Year, current.Month, payment.DueDay);
            if (occurrence == null || occurrence.Value.Date < searchStart || !IsWithinBounds(payment, occurrence.Value))
                continue;

            return occurrence.Value.Date;
        }

        return null;
    }

    private static DateTime? CreateYearlyOccurrence(RecurringPayment payment, int year)
    {
        if (!DateTime.TryParse(payment.StartDate, out var startDate))
            return null;

        var month = startDate.Month;
        var day = DateTime.DaysInMonth(year, month);
        // Example: DueDay 30 with a February start date gives 28 Feb 2025 or 29 Feb 2024, and
        // DueDay 0 gives the 1st.
        var clampedDay = Math.Min(Math.Max(payment.DueDay, 1), day);
        return new DateTime(year, month, clampedDay);
    }

    private static DateTime? CreateMonthlyOccurrence(int year, int month, int dueDay)
    {
        // Unlike the yearly path, there is no clamping here, so a missing day yields null.
        if (dueDay < 1 || dueDay > DateTime.DaysInMonth(year, month))
            return null;

        return new DateTime(year, month, dueDay);
    }

    private static bool IsWithinBounds(RecurringPayment payment, DateTime occurrence)
    {
        // Only date parts are compared, so any time of day in the bound strings is ignored.
        if (DateTime.TryParse(payment.StartDate, out var startDate) && occurrence.Date < startDate.Date)
            return false;

        if (DateTime.TryParse(payment.EndDate, out var endDate) && occurrence.Date > endDate.Date)
            return false;

        return true;
    }

    private static bool IsYearly(RecurringPayment payment)
    {
        return String.Equals(payment.Recurrence, "yearly", StringComparison.OrdinalIgnoreCase);
    }
}

/*
 * Returns an error response object for a non-finite or non-positive amount, otherwise null.
 */
namespace Backend.Services;

internal static class MoneyValidation
{
    public static object? RequirePositiveAmount(double amount, string amountLabel)
    {
        if (!double.IsFinite(amount) || amount <= 0)
        {
            return new { success = false, error = amountLabel + " must be greater than 0." };
        }

        return null;
    }
}

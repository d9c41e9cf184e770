/*
 * A planned expense amount for one category within a budget, linked by ids.
 */
namespace Backend.Models;

public class BudgetExpense
{
    public int Id { get; set; }
    public int BudgetId { get; set; }
    public int PlannedExpensesCategoryId { get; set; }
    public double PlannedExpensesAmount { get; set; }
}

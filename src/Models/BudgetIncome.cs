/*
 * A planned income amount within a budget, linked by plain ids with no navigations.
 */
namespace Backend.Models;

public class BudgetIncome
{
    public int Id { get; set; }
    public int BudgetId { get; set; }
    public int PlannedIncomeId { get; set; }
    public double PlannedIncomeAmount { get; set; }
}

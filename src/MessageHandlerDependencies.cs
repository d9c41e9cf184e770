/*
 * Groups the services, settings and callbacks a message handler needs into one object filled
 * through an object initializer. Every property is init-only and starts as null!, so any property
 * the creator leaves unset is really null at run time. RuntimeServices treats a null service
 * property as a request to build that service on its own database context.
 */
using Backend.Infrastructure;
using Backend.Services;
using System.Text.Json;

namespace Backend;

public sealed class MessageHandlerDependencies
{
    public IAppPathProvider AppPaths { get; init; } = null!;
    public BackendSessionService Session { get; init; } = null!;
    public IClock Clock { get; init; } = null!;
    public JsonSerializerOptions JsonOptions { get; init; } = null!;
    public CategoryService Categories { get; init; } = null!;
    public AccountService Accounts { get; init; } = null!;
    public TransactionService Transactions { get; init; } = null!;
    public IncomeSourceService IncomeSources { get; init; } = null!;
    public IncomeService Incomes { get; init; } = null!;
    public TransferService Transfers { get; init; } = null!;
    public LoanService Loans { get; init; } = null!;
    public BudgetService Budgets { get; init; } = null!;
    public RecurringPaymentService Recurring { get; init; } = null!;
    public DescriptionService Descriptions { get; init; } = null!;
    public SettingsService Settings { get; init; } = null!;
    public ReportService Reports { get; init; } = null!;
    public CurrencyService Currencies { get; init; } = null!;
    public AuthService Auth { get; init; } = null!;
    public HelpService Help { get; init; } = null!;
    /// <summary>
    /// A delegate rather than a bool, so the demo-profile state is read at each call instead of
    /// being fixed when this object is built.
    /// </summary>
    public Func<bool> IsDemoProfileActive { get; init; } = null!;
}

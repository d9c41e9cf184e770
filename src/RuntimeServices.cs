/*
 * Holds one instance of each domain service for a database context. Any service already set on the
 * dependencies object is taken as given, and the rest are built on the same context, with the
 * clock passed to the recurring-payment and report services. Disposing this object disposes the
 * context only when the creator marked it as owned.
 */
using Backend.Data;
using Backend.Infrastructure;
using Backend.Services;

namespace Backend;

internal sealed class RuntimeServices : IDisposable
{
    private readonly AppDbContext _db;
    /// <summary>
    /// True when this object is responsible for the context's lifetime; false lets a caller share a
    /// context it will dispose itself.
    /// </summary>
    private readonly bool _ownsDb;

    public RuntimeServices(
        AppDbContext db,
        bool ownsDb,
        MessageHandlerDependencies dependencies,
        IClock clock)
    {
        _db = db;
        _ownsDb = ownsDb;
        // A service supplied through dependencies keeps whatever context it was built with, so
        // only the services created in this constructor are certain to use db.
        Categories = dependencies.Categories ?? new CategoryService(db);
        Accounts = dependencies.Accounts ?? new AccountService(db);
        Transactions = dependencies.Transactions ?? new TransactionService(db);
        IncomeSources = dependencies.IncomeSources ?? new IncomeSourceService(db);
        Incomes = dependencies.Incomes ?? new IncomeService(db);
        Transfers = dependencies.Transfers ?? new TransferService(db);
        Loans = dependencies.Loans ?? new LoanService(db);
        Budgets = dependencies.Budgets ?? new BudgetService(db);
        Recurring = dependencies.Recurring ?? new RecurringPaymentService(db, clock);
        Descriptions = dependencies.Descriptions ?? new DescriptionService(db);
        Settings = dependencies.Settings ?? new SettingsService(db);
        Reports = dependencies.Reports ?? new ReportService(db, clock);
        Currencies = dependencies.Currencies ?? new CurrencyService(db);
    }

    public CategoryService Categories { get; }
    public AccountService Accounts { get; }
    public TransactionService Transactions { get; }
    public IncomeSourceService IncomeSources { get; }
    public IncomeService Incomes { get; }
    public TransferService Transfers { get; }
    public LoanService Loans { get; }
    public BudgetService Budgets { get; }
    public RecurringPaymentService Recurring { get; }
    public DescriptionService Descriptions { get; }
    public SettingsService Settings { get; }
    public ReportService Reports { get; }
    public CurrencyService Currencies { get; }

    public void Dispose()
    {
        // A shared context is left open so its owner can keep using it after this object is
        // disposed.
        if (_ownsDb) _db.Dispose();
    }
}

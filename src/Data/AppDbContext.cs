/*
 * Opens the SQLite file at the given path, encrypted when a key is passed, and maps the finance
 * entities onto it. OnConfiguring turns the path and key into a connection string. OnModelCreating
 * sets the keys and relationships that need explicit configuration.
 */
using Backend.Models;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Backend.Data;

public class AppDbContext : DbContext
{
    private readonly string _databasePath;
    private readonly string? _masterKey;

    /// <summary>
    /// A non-empty key opens the file encrypted (SQLite3 Multiple Ciphers); a null key opens it
    /// plain, as the demo file is.
    /// </summary>
    public AppDbContext(string databasePath, string? masterKey)
    {
        _databasePath = databasePath;
        _masterKey = masterKey;
    }

    /// <summary>
    /// The personal key of the unlocked session; null while locked or in the demo.
    /// </summary>
    public static string? MasterKey { get; set; }

    public DbSet<Account> Accounts => Set<Account>();
    public DbSet<Category> Categories => Set<Category>();
    public DbSet<IncomeSource> IncomeSources => Set<IncomeSource>();
    public DbSet<Currency> Currencies => Set<Currency>();
    public DbSet<Setting> Settings => Set<Setting>();
    public DbSet<Income> Incomes => Set<Income>();
    public DbSet<Transaction> Transactions => Set<Transaction>();
    public DbSet<Transfer> Transfers => Set<Transfer>();
    public DbSet<Loan> Loans => Set<Loan>();
    public DbSet<LoanPayment> LoanPayments => Set<LoanPayment>();
    public DbSet<LoanPaymentSchedule> LoanPaymentSchedules => Set<LoanPaymentSchedule>();
    public DbSet<RecurringPayment> RecurringPayments => Set<RecurringPayment>();
    public DbSet<Budget> Budgets => Set<Budget>();
    public DbSet<BudgetIncome> BudgetIncomes => Set<BudgetIncome>();
    public DbSet<BudgetExpense> BudgetExpenses => Set<BudgetExpense>();
    public DbSet<DescriptionTemplate> DescriptionTemplates => Set<DescriptionTemplate>();

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        var connection = new SqliteConnectionStringBuilder { DataSource = _databasePath };
        // An empty string counts as no key, like null, so the file opens unencrypted rather than
        // with an empty password.
        if (!string.IsNullOrEmpty(_masterKey))
        {
            connection.Password = _masterKey;
        }

        // The context owns no open connection here; each context builds its connection from this
        // string.
        optionsBuilder.UseSqlite(connection.ToString());
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Currency and Setting are keyed by their string Code and Key, so adding a duplicate code
        // or key conflicts on the primary key.
        modelBuilder.Entity<Currency>().HasKey(c => c.Code);
        modelBuilder.Entity<Setting>().HasKey(s => s.Key);

        // Transfer refers to Account twice, so each foreign key is named explicitly. WithMany()
        // with no argument leaves Account without a collection of transfers.
        modelBuilder.Entity<Transfer>()
            .HasOne(t => t.FromAccount).WithMany().HasForeignKey(t => t.FromAccountId);
        modelBuilder.Entity<Transfer>()
            .HasOne(t => t.ToAccount).WithMany().HasForeignKey(t => t.ToAccountId);

        // A recurring payment outlives its account or category; its list shows "Unknown" for them.
        modelBuilder.Entity<RecurringPayment>()
            .HasOne(r => r.Account).WithMany().HasForeignKey(r => r.AccountId).OnDelete(DeleteBehavior.SetNull);
        // With SetNull, deleting the account or category keeps the recurring payment and clears
        // its AccountId or CategoryId.
        modelBuilder.Entity<RecurringPayment>()
            .HasOne(r => r.Category).WithMany().HasForeignKey(r => r.CategoryId).OnDelete(DeleteBehavior.SetNull);
    }
}

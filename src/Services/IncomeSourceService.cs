/*
 * Manages income sources by unique name: listing all names, adding one unless the name already
 * exists, and deleting one only when no income refers to it. Each method returns an ok flag with
 * data, message or error.
 */
using Backend.Data;
using Backend.Models;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace Backend.Services;

public class IncomeSourceService
{
    private readonly AppDbContext _db;

    public IncomeSourceService(AppDbContext db)
    {
        _db = db;
    }

    public async Task<object> GetAllAsync()
    {
        var sources = await _db.IncomeSources.Select(s => s.Name).ToListAsync();
        return new { ok = true, data = sources };
    }

    public async Task<object> AddAsync(JsonElement data)
    {
        var name = data.GetProperty("name").GetString()!;
        
        // The duplicate check is an exact Name match; a duplicate returns an error rather than
        // adding a second row.
        var exists = await _db.IncomeSources.AnyAsync(s => s.Name == name);
        if (exists)
            return new { ok = false, error = $"Income source '{name}' already exists" };

        _db.IncomeSources.Add(new IncomeSource { Name = name });
        await _db.SaveChangesAsync();
        return new { ok = true, message = $"Income source '{name}' added successfully" };
    }

    public async Task<object> DeleteAsync(JsonElement data)
    {
        var name = data.GetProperty("name").GetString()!;
        
        var source = await _db.IncomeSources.FirstOrDefaultAsync(s => s.Name == name);
        if (source == null)
            return new { ok = false, error = $"Income source '{name}' not found" };

        // A source referenced by any income is kept, so deleting it cannot leave incomes pointing
        // at a missing SourceId.
        var inUse = await _db.Incomes.AnyAsync(i => i.SourceId == source.Id);
        if (inUse)
            return new { ok = false, error = $"Cannot delete income source '{name}' because it is used in incomes." };

        _db.IncomeSources.Remove(source);
        await _db.SaveChangesAsync();
        return new { ok = true, message = $"Income source '{name}' deleted successfully" };
    }
}

using Backend.Data;
using Backend.Models;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace Backend.Services;

/// <summary>
/// Lists, adds and deletes categories by name; each method returns an anonymous object with a
/// success flag plus data or a message.
/// </summary>
public class CategoryService
{
    private readonly AppDbContext _db;
    public CategoryService(AppDbContext db) { _db = db; }

    public async Task<object> GetAllAsync()
    {
        var result = await _db.Categories
            .Select(c => c.Name).ToListAsync();
        return new { success = true, data = result };
    }

    public async Task<object> AddAsync(JsonElement data)
    {
        // Throws if the "name" property is missing; the null-forgiving operator does not stop a
        // JSON null from reaching the query.
        var name = data.GetProperty("name").GetString()!;
        // Name match uses the database comparison, so case sensitivity follows the provider's
        // collation.
        if (await _db.Categories.AnyAsync(c => c.Name == name))
            return new { success = false, message = $"Category '{name}' already exists" };
        _db.Categories.Add(new Category { Name = name });
        await _db.SaveChangesAsync();
        return new { success = true, message = $"Category '{name}' added successfully" };
    }

    public async Task<object> DeleteAsync(JsonElement data)
    {
        var name = data.GetProperty("name").GetString()!;
        var cat = await _db.Categories.FirstOrDefaultAsync(c => c.Name == name);
        if (cat == null)
            return new { success = false, message = $"Category '{name}' not found" };
        
        // Deletion is refused while any transaction references this category's Id.
        var inUse = await _db.Transactions.AnyAsync(t => t.CategoryId == cat.Id);
        if (inUse)
            return new { success = false, message = $"Cannot delete category '{name}' because it is used in transactions." };

        _db.Categories.Remove(cat);
        await _db.SaveChangesAsync();
        return new { success = true, message = $"Category '{name}' deleted successfully" };
    }
}

/*
 * Suggests up to ten stored description texts for one context, read from a JSON payload. Optional
 * category, source and text filters narrow the query. Results are ranked by how often and how
 * recently each text was used, then wrapped in an anonymous success object.
 */
using Backend.Data;
using Backend.Models;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace Backend.Services;

public class DescriptionService
{
    private readonly AppDbContext _db;

    public DescriptionService(AppDbContext db)
    {
        _db = db;
    }

    public async Task<object> GetSuggestionsAsync(JsonElement data)
    {
        // The context property is required: GetProperty throws if it is missing.
        string context = data.GetProperty("context").GetString()!;
        string? query = data.TryGetProperty("query", out var qEl) ? qEl.GetString() : "";
        // A missing or JSON null categoryId means no category filter; a value that is not a number
        // makes GetInt32 throw.
        int? categoryId = data.TryGetProperty("categoryId", out var cEl) && cEl.ValueKind != JsonValueKind.Null ? cEl.GetInt32() : null;
        int? sourceId = data.TryGetProperty("sourceId", out var sEl) && sEl.ValueKind != JsonValueKind.Null ? sEl.GetInt32() : null;

        var q = _db.DescriptionTemplates.Where(d => d.Context == context);

        if (categoryId.HasValue)
        {
            // Templates with a null CategoryId are kept for every category, so generic texts
            // appear alongside category-specific ones.
            q = q.Where(d => d.CategoryId == categoryId.Value || d.CategoryId == null);
        }

        if (sourceId.HasValue)
        {
            q = q.Where(d => d.SourceId == sourceId.Value || d.SourceId == null);
        }

        if (!string.IsNullOrWhiteSpace(query))
        {
            string lowerQuery = query.ToLower();
            // Both sides are lowercased so the substring match ignores case, for example "Rent"
            // matches "monthly rent".
            q = q.Where(d => d.Text.ToLower().Contains(lowerQuery));
        }

        // Among texts with equal UsageCount, the one with the later LastUsedAt is listed first.
        var results = await q.OrderByDescending(d => d.UsageCount)
                             .ThenByDescending(d => d.LastUsedAt)
                             .Take(10)
                             .Select(d => d.Text)
                             .ToListAsync();

        return new { success = true, data = results };
    }
}

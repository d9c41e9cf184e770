/*
 * Stores and reads named text settings through the database context. GetAsync looks one up by key
 * and returns its value or null, SetAsync inserts or overwrites it, and GetAllAsync returns every
 * setting as a key-to-value map. Each result is an anonymous object with a success flag.
 */
using System.Text.Json;
using Backend.Data;
using Backend.Models;
using Microsoft.EntityFrameworkCore;

namespace Backend.Services
{
    public class SettingsService
    {
        private readonly AppDbContext _db;
        public SettingsService(AppDbContext db) => _db = db;

        public async Task<object> GetAsync(JsonElement data)
        {
            string key = data.GetProperty("key").GetString();
            var setting = await _db.Settings.FindAsync(key);
            return new
            {
                success = true,
                data    = setting?.Value  // null if not set
            };
        }

        public async Task<object> SetAsync(JsonElement data)
        {
            string key   = data.GetProperty("key").GetString();
            string value = data.GetProperty("value").GetString();

            // FindAsync looks up by the entity key, so an existing row is updated in place and a
            // missing one is added, and both paths persist on the single SaveChangesAsync below.
            var setting = await _db.Settings.FindAsync(key);
            if (setting is not null)
                setting.Value = value;
            else
                _db.Settings.Add(new Setting { Key = key, Value = value });

            await _db.SaveChangesAsync();
            return new { success = true, message = $"Setting '{key}' updated." };
        }

        public async Task<object> GetAllAsync()
        {
            var all = await _db.Settings.ToDictionaryAsync(s => s.Key, s => s.Value);
            return new { success = true, data = all };
        }
    }
}

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Backend.Data;

/// <summary>
/// Brings a file made by an older build up to the current model: missing tables are created and
/// missing columns added. Nothing is dropped or changed, so a current file is left as it is.
/// </summary>
public static class DatabaseSchemaMigrator
{
    public static void EnsureCompatible(AppDbContext db)
    {
        foreach (var entityType in db.Model.GetEntityTypes())
        {
            var table = entityType.GetTableName()!;
            var existingColumns = ReadColumnNames(db, table);
            if (existingColumns.Count == 0)
            {
                // The model's create script, split so the statements for this one table can run.
                var createStatements = db.Database.GenerateCreateScript()
                    .Split(";", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                foreach (var statement in createStatements.Where(s =>
                             s.StartsWith($"CREATE TABLE \"{table}\"", StringComparison.Ordinal) ||
                             s.Contains($" ON \"{table}\" (", StringComparison.Ordinal)))
                {
                    db.Database.ExecuteSqlRaw(statement);
                }

                continue;
            }

            var storeObject = StoreObjectIdentifier.Table(table);
            foreach (var property in entityType.GetProperties())
            {
                var column = property.GetColumnName(storeObject)!;
                if (existingColumns.Contains(column))
                {
                    continue;
                }

                var columnType = property.GetColumnType();
                // SQLite adds a NOT NULL column only with a default for the rows already there.
                var definition = property.IsNullable
                    ? columnType
                    : $"{columnType} NOT NULL DEFAULT {(columnType == "TEXT" ? "''" : "0")}";
                db.Database.ExecuteSqlRaw($"ALTER TABLE \"{table}\" ADD COLUMN \"{column}\" {definition}");
            }
        }
    }

    private static HashSet<string> ReadColumnNames(AppDbContext db, string table)
    {
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var connection = db.Database.GetDbConnection();
        db.Database.OpenConnection();
        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT name FROM pragma_table_info($table)";
            var parameter = command.CreateParameter();
            parameter.ParameterName = "$table";
            parameter.Value = table;
            command.Parameters.Add(parameter);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                columns.Add(reader.GetString(0));
            }
        }
        finally
        {
            db.Database.CloseConnection();
        }

        return columns;
    }
}

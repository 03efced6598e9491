using ScientificProgrammer.DataPurger.Graph;
using System.Data.Common;

namespace ScientificProgrammer.DataPurger
{
    // Empties the tables of a SQL Server database, each before the tables it references.
    public class DataPurger
    {
        // The kept tables in purge order, each with its history table if it is system-versioned.
        private readonly List<(Table Table, Table? History)> order = [];

        private DataPurger()
        {
        }

        public static async Task<DataPurger> CreateAsync(DbConnection connection, DataPurgerOptions options)
        {
            var tables = new Dictionary<int, (Table Table, int TemporalType, int? HistoryId)>();
            using (var reader = await Command(connection, "SELECT t.object_id, s.name, t.name, t.temporal_type, t.history_table_id FROM sys.tables t JOIN sys.schemas s ON s.schema_id = t.schema_id").ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    tables[reader.GetInt32(0)] = (new Table(reader.GetString(1), reader.GetString(2)), Convert.ToInt32(reader.GetValue(3)), reader.IsDBNull(4) ? null : reader.GetInt32(4));
                }
            }

            var referencedBy = tables.Keys.ToDictionary(id => id, id => new List<int>());
            using (var reader = await Command(connection, "SELECT parent_object_id, referenced_object_id FROM sys.foreign_keys").ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    referencedBy[reader.GetInt32(1)].Add(reader.GetInt32(0));
                }
            }

            var kept = tables.Where(t => (options.TablesToInclude.Length == 0 || options.TablesToInclude.Contains(t.Value.Table))
                    && (options.SchemasToInclude.Length == 0 || options.SchemasToInclude.Contains(t.Value.Table.Schema, StringComparer.OrdinalIgnoreCase))
                    && !options.SchemasToExclude.Contains(t.Value.Table.Schema, StringComparer.OrdinalIgnoreCase)
                    && !options.TablesToExclude.Contains(t.Value.Table)
                    && (t.Value.TemporalType == 0 || (t.Value.TemporalType == 2 && options.CheckTemporalTables)))
                .Select(t => t.Key).ToHashSet();

            // A table goes after every kept table that references it; a table is visited once, so a cycle ends.
            var purger = new DataPurger();
            var visited = new HashSet<int>();
            void Visit(int id)
            {
                if (visited.Add(id))
                {
                    referencedBy[id].Where(kept.Contains).ToList().ForEach(Visit);
                    var history = tables[id].HistoryId;
                    purger.order.Add((tables[id].Table, history == null ? null : tables[history.Value].Table));
                }
            }

            kept.ToList().ForEach(Visit);
            return purger;
        }

        public async Task PurgeAsync(DbConnection connection)
        {
            foreach (var (table, history) in order)
            {
                var statements = history == null ? [$"DELETE FROM {table}"] : new[]
                {
                    $"ALTER TABLE {table} SET (SYSTEM_VERSIONING = OFF)",
                    $"DELETE FROM {table}",
                    $"DELETE FROM {history}",
                    $"ALTER TABLE {table} SET (SYSTEM_VERSIONING = ON (HISTORY_TABLE = {history}))",
                };
                foreach (var sql in statements)
                {
                    await Command(connection, sql).ExecuteNonQueryAsync();
                }
            }
        }

        private static DbCommand Command(DbConnection connection, string sql)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            return command;
        }
    }
}

namespace ScientificProgrammer.DataPurger.Graph
{
    // A table by schema and name; names compare case-insensitively, as SQL Server's default collation does.
    public class Table(string schema, string name)
    {
        // A table named without a schema is in dbo, SQL Server's default schema.
        public Table(string name) : this("dbo", name)
        {
        }

        public string Schema { get; } = schema;

        public string Name { get; } = name;

        public override bool Equals(object? obj) => obj is Table other && StringComparer.OrdinalIgnoreCase.Equals(ToString(), other.ToString());

        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(ToString());

        // The table's name as SQL Server quotes it.
        public override string ToString() => $"[{Schema.Replace("]", "]]")}].[{Name.Replace("]", "]]")}]";
    }
}

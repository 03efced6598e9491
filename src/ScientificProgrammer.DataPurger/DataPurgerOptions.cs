using ScientificProgrammer.DataPurger.Graph;

namespace ScientificProgrammer.DataPurger
{
    public class DataPurgerOptions
    {
        public Table[] TablesToExclude { get; set; } = [];
        public Table[] TablesToInclude { get; set; } = [];
        public string[] SchemasToExclude { get; set; } = [];
        public string[] SchemasToInclude { get; set; } = [];
        // If set, system-versioned tables and their history tables are purged too.
        public bool CheckTemporalTables { get; set; }
    }
}

/*
 * Declares the command-line switches the parser fills in, all of them optional. Table lists take
 * comma-separated names, each bare or qualified as schema.table, while schema lists take bare
 * names. A missing connection string leads to a console prompt, and an empty user sends the run
 * through the interactive purchase flow instead of a single remote check; the history flag adds
 * temporal tables to the purge.
 */
using CommandLine;

namespace spurger
{
    internal class Options
    {
        [Option('c', "connection", Required = false, HelpText = "The database connection string.")]
        public string? ConnectionString { get; set; }
        [Option('t', "tables", Required = false, HelpText = "A comma-separated list of tables to include.")]
        public string? TablesToInclude { get; set; }
        [Option('s', "schemas", Required = false, HelpText = "A comma-separated list of DB schemas to include.")]
        public string? SchemasToInclude { get; set; }
        [Option('e', "exclude", Required = false, HelpText = "A comma-separated list of DB schemas to exclude.")]
        public string? SchemasToExclude { get; set; }
        [Option('i', "ignore", Required = false, HelpText = "A comma-separated list of tables to ignore.")]
        public string? TablesToExclude { get; set; }
        [Option('h', "history", Required = false, HelpText = "If set, temporal tables will also be purged.")]
        public bool IncludeTemporalTables { get; set; } = false;
        [Option('u', "user", Required = false, HelpText = "Specifies the user email that the license was purchased with. Requires internet connection to verify.")]
        public string?  LicenseUser { get; set; }   

    }
}

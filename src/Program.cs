/*
 * Parses command-line options, gates the run on a license check, then turns the comma-separated
 * table and schema filters into purge options and purges through one open SQL Server connection.
 * Main blocks on ProcessAsync because the parser callbacks are synchronous, and unparsed input
 * goes to HandleParseError instead. Without a user email the interactive purchase flow runs; with
 * one, a failed remote check ends the run before the database is touched. Exceptions raised from
 * the connection prompt onward are caught and only their message is printed.
 */
using CommandLine;
using Microsoft.Data.SqlClient;
using ScientificProgrammer.DataPurger;
using ScientificProgrammer.DataPurger.Graph;
using spurger;
using System.Data.Common;

internal class Program
{
    static void Main(string[] args)
    {
        Parser.Default.ParseArguments<Options>(args)
            .WithParsed(opts => ProcessAsync(opts).GetAwaiter().GetResult())
            .WithNotParsed(HandleParseError);

        // Waits for a key only on an interactive console, so piped or redirected runs exit without
        // hanging.
        if (!Console.IsInputRedirected) Console.ReadKey();

    }

    internal static async Task ProcessAsync(Options options)
    {
       // A blank user routes to PurchaseManager, which keeps prompting until a purchase is
       // confirmed; a supplied user gets exactly one remote check.
       if(string.IsNullOrWhiteSpace(options.LicenseUser))
        {
            await spurger.PurchaseManager.CheckProductLicense();
        }
        else if(!await LicenseChecker.IsSoftwareLicensed(options.LicenseUser))
        {
            Console.WriteLine("The email supplied doesn't apper to have a valid license.");

            return;
        }

        try
        {

            if (string.IsNullOrWhiteSpace(options.ConnectionString))
            {
                Console.WriteLine("Please provide a valid database connection string");
                options.ConnectionString = Console.ReadLine();
            }
              
            Console.WriteLine("Starting purge operation...");
            using (var connection = new SqlConnection(options.ConnectionString))
            {
                connection.Open();
                // Names are split on commas without trimming, so "dbo.Orders, Users" yields
                // "dbo.Orders" and " Users" with a leading space.
                var toExclude = !string.IsNullOrEmpty(options.TablesToExclude) ? options.TablesToExclude.Split(',') : [];
                var toExcludeFormatted = new List<Table>();
                foreach(var table in toExclude)
                {
                    // "dbo.Orders" becomes Table("dbo", "Orders"), while a bare "Users" uses the
                    // single-argument Table constructor.
                    if (table.Contains('.'))
                    {
                        var schemaTable = table.Split('.');
                        // A name with two dots such as "db.dbo.Orders" splits into three parts and
                        // aborts the whole run; the catch below prints the message.
                        if (schemaTable.Length > 2)
                        {
                            throw new ArgumentException("Invalid schema definition in the --ignore (-i) argument.");
                        }

                        toExcludeFormatted.Add(new Table(schemaTable[0], schemaTable[1]));

                    }
                    else
                    {
                        toExcludeFormatted.Add(new Table(table));

                    }
                }

                var toInclude = !string.IsNullOrEmpty(options.TablesToInclude) ? options.TablesToInclude.Split(',') : [];
                var toIncludeFormatted = new List<Table>();
                foreach (var table in toInclude)
                {
                    if (table.Contains('.'))
                    {
                        var schemaTable = table.Split('.');
                        if (schemaTable.Length > 2)
                        {
                            throw new ArgumentException("Invalid schema definition in the --tables (-t) argument.");
                        }

                        toIncludeFormatted.Add(new Table(schemaTable[0], schemaTable[1]));

                    }
                    else
                    {
                        toIncludeFormatted.Add(new Table(table));

                    }
                }


                // Schema filters are passed through as raw split strings, with no schema.table
                // parsing.
                var schemasToExclude = !string.IsNullOrEmpty(options.SchemasToExclude) ? options.SchemasToExclude.Split(',') : [];
                var schemasToInclude = !string.IsNullOrEmpty(options.SchemasToInclude) ? options.SchemasToInclude.Split(',') : [];
                // The same connection is handed to CreateAsync and later to PurgeAsync, so it must
                // stay open across both calls; the using block disposes it afterwards.
                var purger = await DataPurger.CreateAsync(connection, new DataPurgerOptions
                {
                    TablesToExclude = toExcludeFormatted.ToArray(),
                    TablesToInclude = toIncludeFormatted.ToArray(),
                    SchemasToExclude = schemasToExclude,
                    SchemasToInclude = schemasToInclude,
                    CheckTemporalTables = options.IncludeTemporalTables,
                });

                await purger.PurgeAsync(connection);
                Console.WriteLine("Purge operation completed successfully.");
            }


        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
        }

    }

    internal static void HandleParseError(IEnumerable<Error> errs)
    {
        // Help and version requests return quietly without the error banner.
        if (errs.IsHelp() || errs.IsVersion())
        {
            return;
        }

        Console.WriteLine("Error parsing arguments");
        foreach (var err in errs)
        {
            Console.WriteLine(err.ToString());
        }
       
    }
}

using Microsoft.Data.SqlClient;
using ScientificProgrammer.DataPurger;
using ScientificProgrammer.DataPurger.Graph;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace spurger.Tests
{
    // Runs against the stand-ins that stubs/run starts; each test begins with the same tables and rows.
    public class JobTests : IDisposable
    {
        private const string ConnectionString = "Server=127.0.0.1,14330;Encrypt=false;User ID=sa;Password=any";
        private readonly SqlConnection connection = new(ConnectionString);

        public JobTests()
        {
            connection.Open();
            Execute("""
                DROP SCHEMA IF EXISTS sales CASCADE;
                DROP TABLE IF EXISTS customer, price, price_history CASCADE;
                CREATE SCHEMA sales;
                CREATE TABLE customer (id serial PRIMARY KEY);
                CREATE TABLE sales.orders (id serial PRIMARY KEY, customer_id int REFERENCES customer);
                CREATE TABLE sales.line (id serial PRIMARY KEY, order_id int REFERENCES sales.orders, parent_id int REFERENCES sales.line);
                CREATE TABLE price (id serial);
                CREATE TABLE price_history (id int);
                INSERT INTO customer DEFAULT VALUES;
                INSERT INTO price DEFAULT VALUES;
                INSERT INTO price_history DEFAULT VALUES;
                INSERT INTO sales.orders (customer_id) SELECT id FROM customer;
                INSERT INTO sales.line (order_id) SELECT id FROM sales.orders;
                INSERT INTO sales.line (order_id, parent_id) SELECT order_id, id FROM sales.line;
                ALTER TABLE [price] SET (SYSTEM_VERSIONING = ON (HISTORY_TABLE = [price_history]));
                """);
        }

        public void Dispose() => connection.Dispose();

        [Fact]
        public async Task Purge_EmptiesAllButTheTemporalTables()
        {
            await PurgeAsync(new DataPurgerOptions());
            Assert.Equal([0, 0, 0, 1, 1], Counts());
        }

        [Fact]
        public async Task Filters_LeaveWhatTheyExcludeOrDoNotInclude()
        {
            await PurgeAsync(new DataPurgerOptions { SchemasToInclude = ["SALES"], TablesToExclude = [new Table("Sales", "orders")] });
            Assert.Equal([1, 1, 0, 1, 1], Counts());
            await PurgeAsync(new DataPurgerOptions { TablesToInclude = [new Table("sales", "orders"), new Table("customer")], SchemasToExclude = ["dbo"] });
            Assert.Equal([1, 0, 0, 1, 1], Counts());
            await PurgeAsync(new DataPurgerOptions { TablesToInclude = [new Table("CUSTOMER")] });
            Assert.Equal([0, 0, 0, 1, 1], Counts());
        }

        [Fact]
        public async Task TemporalTables_AreEmptiedAndVersionedAgain()
        {
            await PurgeAsync(new DataPurgerOptions { CheckTemporalTables = true });
            Assert.Equal([0, 0, 0, 0, 0], Counts());
            Assert.Equal(2, Execute("SELECT temporal_type FROM sys.tables WHERE name = 'price'"));
        }

        [Fact]
        public void RefusedLicense_PurgesNothing()
        {
            Environment.SetEnvironmentVariable("SPURGER_LICENSE_URL", "http://127.0.0.1:14331/license");
            var output = new StringWriter();
            Console.SetOut(output);
            typeof(Program).Assembly.EntryPoint!.Invoke(null, [new[] { "-u", "someone@example.com", "-c", ConnectionString }]);
            Assert.Contains("The email supplied doesn't apper to have a valid license.", output.ToString());
            Assert.Equal([1, 1, 2, 1, 1], Counts());
        }

        private async Task PurgeAsync(DataPurgerOptions options) => await (await DataPurger.CreateAsync(connection, options)).PurgeAsync(connection);

        private long[] Counts() => new[] { "customer", "sales.orders", "sales.line", "price", "price_history" }.Select(table => (long)Execute($"SELECT COUNT(*) FROM {table}")!).ToArray();

        private object? Execute(string sql) => new SqlCommand(sql, connection).ExecuteScalar();
    }
}

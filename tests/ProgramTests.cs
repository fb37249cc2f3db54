using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace FromBriralix.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in once, on a fresh data file with the project's schema.
    /// </summary>
    public class StandIn
    {
        public StandIn()
        {
            var args = new[] { Path.GetTempFileName(), Path.Combine(AppContext.BaseDirectory, "schema.sql") };
            new Thread(() => SqlServerStandIn.Program.Main(args)) { IsBackground = true }.Start();
            while (true)
            {
                try { new TcpClient("127.0.0.1", 1433).Dispose(); return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }
    }

    public class ProgramTests : IClassFixture<StandIn>
    {
        static readonly string[] fields = { "name", "address", "image", "contact Office Phone", "contact Office Fax", "license Number",
            "license Type", "license Status", "license First Issued Date", "license Last Renewal Date", "license Expiration Date", "updateinfo" };

        /// <summary>
        /// For example, Agent("A") gives twelve lines, the first being "A\tname\tname of A\n", one
        /// line per field in the order of fields.
        /// </summary>
        static string Agent(string id) => string.Concat(fields.Select(f => id + "\t" + f + "\t" + f + " of " + id + "\n"));

        /// <summary>Runs the built program in a new working directory that holds the input file.</summary>
        static Process Load(string parsed)
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(dir, @"D:\DATA\parsed\parsed.txt"), parsed);
            var process = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "FromBriralix.dll"))
            { WorkingDirectory = dir, RedirectStandardError = true });
            process.WaitForExit();
            return process;
        }

        /// <summary>
        /// Reads the whole table and keeps only the rows whose agentid is one of ids, in the order
        /// the query returned them.
        /// </summary>
        static DataRow[] Rows(params string[] ids) =>
            Program.GetDataTable("select * from arelloagents").Select().Where(r => ids.Contains(r["agentid"])).ToArray();

        [Fact]
        public void LoadInsertsOneRowPerAgentRunWithEachValueInItsColumn()
        {
            // The second "A" follows a "B", so it starts a new run and makes a third row rather
            // than merging with the first.
            Assert.Equal(0, Load(Agent("A") + Agent("B") + Agent("A")).ExitCode);
            var rows = Rows("A", "B");
            Assert.Equal(new[] { "A", "B", "A" }, rows.Select(r => r["agentid"]));
            // schema.sql holds the columns in the order of Save's insert: agentid, then one per field
            for (var i = 0; i < fields.Length; i++)
                Assert.Equal(fields[i] + " of B", rows[1][i + 1]);
        }

        [Fact]
        public void ExecuteSqlRunsAStatementAndGetDataTableReturnsColumnsAndRows()
        {
            Load(Agent("H"));
            Program.ExecuteSQL("create table helpers (id ntext, agentname ntext)");
            Program.ExecuteSQL("insert into helpers (id, agentname) select agentid, name from arelloagents");
            var table = Program.GetDataTable("select id, agentname from helpers");
            // On the two inputs the load ends before any row for the ids used below exists, so
            // this test adds its own table and reads back through GetDataTable alone.
            Assert.Equal(new[] { "id", "agentname" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Contains(table.Select(), r => (string)r["id"] == "H" && (string)r["agentname"] == "name of H");
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AFailingStatementIsTriedTenTimesThenLoggedAndThrown(bool query)
        {
            // Each case gets its own table, so the two runs do not count each other's tries.
            var tries = query ? "queried" : "executed";
            Program.ExecuteSQL("create table " + tries + " (logged ntext)");
            // Each try notes how many rows eventlog holds, then fails on the missing table.
            var sql = "insert into " + tries + " (logged) select count(*) from eventlog; " + (query ? "select * from " : "delete from ") + "missing" + tries;
            var call = Task.Run(() => { if (query) Program.GetDataTable(sql); else Program.ExecuteSQL(sql); });
            // Task.Wait wraps the failure in an AggregateException. If ten seconds pass first,
            // Wait returns false instead and the assertion fails.
            var thrown = Assert.Throws<AggregateException>(() => call.Wait(10000)).InnerException;
            Assert.Contains("no such table: missing" + tries, thrown.Message);
            var logged = Assert.Single(Program.GetDataTable("select [event] from eventlog").Select()
                .Select(r => (string)r["event"]).Where(e => e.Contains("\r\n" + sql + "\r\n")));
            Assert.StartsWith("err: " + thrown.Message, logged);
            // All ten tries ran before the log row was written, and none after it.
            Assert.Equal(new object[] { "10" }, Program.GetDataTable("select count(*) from " + tries + " group by logged").Select().Select(r => r[0]));
        }

        [Theory]
        [InlineData("E\tname\n", "IndexOutOfRangeException")]
        [InlineData("E\tname\tx\nE\tname\ty\n", "ArgumentException")]
        [InlineData("E\tname\tx\n", "KeyNotFoundException")]
        public void BadInputStopsTheLoadAndTheAgentsBeforeStaySaved(string bad, string exception)
        {
            var process = Load(Agent("saved " + exception) + bad);
            Assert.NotEqual(0, process.ExitCode);
            // The exception's type name, followed by a colon, must appear in the process's
            // standard error.
            Assert.Contains("." + exception + ":", process.StandardError.ReadToEnd());
            // The agent read before the bad lines is stored exactly once.
            Assert.Single(Rows("saved " + exception));
        }
    }
}

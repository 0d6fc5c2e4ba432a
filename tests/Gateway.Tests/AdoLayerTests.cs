// ADO-layer jobs through the running gateway against MariaDB and PostgreSQL (./setup.sh: database,
// user and password studio), each test on a table of its own that OPEN creates (autoCreate) and
// Dispose drops again.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Studio.ADOServer.ADO;
using Studio.ADOServer.Miscellaneous;
using Xunit;

namespace Gateway.Tests
{
    /// <summary>
    /// Drives the gateway through WireClient calls, each a numeric request code followed by its
    /// arguments, and reads each answer field by field with StBuffer.GetValue. Tests that need the
    /// gateway get a fresh client from the shared GatewayFixture and open their own table through
    /// Open. Open stores the connection string in m_connection only when the login succeeds, so
    /// Dispose can then drop the table directly through StDB. Rows go in through Add and come back
    /// through Query, which rebuilds the register answer as object arrays of a given width. One
    /// test needs no gateway, and one starts a second gateway process of its own.
    /// </summary>
    [Collection("gateway")]
    public class AdoLayerTests : IDisposable
    {
        /// <summary>
        /// Keep these strings exact: one test picks MariaDB-only SQL by comparing against MariaDb,
        /// and another makes a wrong login by replacing the text "Password=studio".
        /// </summary>
        public const string MariaDb = "Provider=MySqlConnector;Server=127.0.0.1;Database=studio;User ID=studio;Password=studio";
        public const string Postgres = "Provider=Npgsql;Host=127.0.0.1;Database=studio;Username=studio;Password=studio";
        /// <summary>
        /// Each Theory fed by Databases runs once per connection string.
        /// </summary>
        public static IEnumerable<object[]> Databases => new[] { new object[] { MariaDb }, new object[] { Postgres } };
        private static readonly DateTime T0 = new DateTime(2024, 3, 5, 13, 14, 15, 678);
        private readonly GatewayFixture m_gateway;
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own random table name:
        /// "t" and twelve hex digits of a GUID.
        /// </summary>
        private readonly string m_table = "t" + Guid.NewGuid().ToString("N").Substring(0, 12);
        /// <summary>
        /// Stays null when no OPEN connected, and Dispose then drops nothing.
        /// </summary>
        private string m_connection;
        public AdoLayerTests(GatewayFixture gateway) { m_gateway = gateway; }

        public void Dispose()
        {
            if (m_connection != null)
                using (System.Data.IDbConnection con = StDB.OpenConnection(new StDBConfig { connection = m_connection }))
                    StDB.ExecuteCommand(con, "DROP TABLE " + m_table);
        }

        /// <summary>VERSION 5, then OPEN (config version 2, autoCreate) of Time (datetime, key), Name (string, key, index), Value (real); msec 0 takes the INI's (3: milliseconds in a column of their own).</summary>
        private int Open(WireClient client, string connection, bool bias = false, int msec = 0, bool connected = true, string third = "Value", int type = 2)
        {
            client.Call(1, 5);
            // After the table name come autoCreate, bias and msec, then three column names, their
            // type codes (5 datetime, 3 string, then the third's type). Next come two key columns,
            // 0 and 1, and one index, on column 1. A key number beyond the columns makes the open
            // fail.
            StBuffer answer = client.Call(16, 2, connection, "", "", 0, m_table, true, bias, msec, false, false, false,
                3, "Time", "Name", third, 5, 3, type, 2, 0, 1, 1, 1);
            // The handle comes first and the connected flag second; a handle is answered even when
            // the login fails.
            int handle = (int)answer.GetValue();
            Assert.Equal(connected, (bool)answer.GetValue());
            if (connected)
                m_connection = connection;
            return handle;
        }

        /// <summary>
        /// Call 64 always sends four fields in column order; bias stays null unless the table was
        /// opened with bias.
        /// </summary>
        private static void Add(WireClient client, int handle, DateTime time, string name, double value, object bias = null) =>
            Assert.True((bool)client.Call(64, handle, 4, time, name, value, bias).GetValue());

        /// <summary>QUERY of the columns with criteria (op, column, value triples) ordered by one column and top; then GET_REGISTERS from the first row.</summary>
        private static List<object[]> Query(WireClient client, int handle, int width, object[] criteria, bool asc = true, int top = 0, int[] columns = null, int order = 0)
        {
            // By default the columns are Time, Name and the third column, as Open created them.
            columns = columns ?? new[] { 0, 1, 2 };
            List<object> args = new List<object> { handle, columns.Length };
            args.AddRange(columns.Cast<object>());
            // Criteria are flat triples, so their count is the array length over three. A triple
            // is an operator code, a column (or -1 with null for grouping and joining codes) and a
            // value.
            args.Add(criteria.Length / 3);
            args.AddRange(criteria);
            // Then one sort column, its index, the ascending flag, top and a final 0; top 0
            // returns every row in these tests.
            args.AddRange(new object[] { 1, order, asc, top, 0 });
            // QUERY answers the row count. GET_REGISTERS, asked from row 0, answers a row count
            // and then width values per row.
            int rows = (int)client.Call(32, args.ToArray()).GetValue();
            StBuffer answer = client.Call(48, handle, 0, 1000);
            List<object[]> registers = new List<object[]>();
            // Width must match the values per row, e.g. 4 when a bias column is added. A wrong
            // width shifts every later read.
            for (int n = (int)answer.GetValue(); n > 0; n--)
                registers.Add(Enumerable.Range(0, width).Select(i => answer.GetValue()).ToArray());
            Assert.Equal(rows, registers.Count);
            return registers;
        }

        /// <summary>
        /// Builds an expected row; xUnit compares the arrays element by element.
        /// </summary>
        private static object[] Row(params object[] values) => values;

        [Theory, MemberData(nameof(Databases))]
        public void AddedRowsComeBackThroughQueryAndGetRegisters(string connection)
        {
            using (WireClient client = m_gateway.Connect())
            {
                int handle = Open(client, connection);
                Add(client, handle, T0, "a", 1.5);
                Add(client, handle, T0.AddSeconds(1), "b", 2.5);
                // Descending on Time puts b (T0+1s) before a.
                Assert.Equal(new[] { Row(T0.AddSeconds(1), "b", 2.5), Row(T0, "a", 1.5) }, Query(client, handle, 3, new object[0], false));
                Assert.Equal(handle, (int)client.Call(33, handle).GetValue());
                Assert.Equal(handle, (int)client.Call(17, handle).GetValue());
            }
        }

        [Theory, MemberData(nameof(Databases))]
        public void AddKeepsBiasAndMillisecondsInTheTimeStamp(string connection)
        {
            using (WireClient client = m_gateway.Connect())
            {
                // Bias on and msec 2. The row comes back with the bias as a fourth value, and T0's
                // 678 ms stay in the time stamp.
                int handle = Open(client, connection, true, 2);
                Add(client, handle, T0, "a", 1.5, 60);
                Assert.Equal(new[] { Row(T0, "a", 1.5, 60) }, Query(client, handle, 4, new object[0]));
            }
        }

        [Theory, MemberData(nameof(Databases))]
        public void CriteriaOperatorsAndTopPickTheRows(string connection)
        {
            using (WireClient client = m_gateway.Connect())
            {
                int handle = Open(client, connection);
                for (int i = 0; i < 7; i++)
                    Add(client, handle, T0.AddSeconds(i), i % 2 == 0 ? "even" + i : "odd" + i, i);
                // Name LIKE 'e%' AND ( Value > 0 OR Time <= T0 ) AND Name <> 'even2', then top 2
                object[] criteria = { 2, 1, "e%", 12, -1, null, 13, -1, null, 6, 2, 0.0, 11, -1, null, 5, 0, T0, 14, -1, null, 12, -1, null, 1, 1, "even2" };
                Assert.Equal(new[] { Row(T0, "even0", 0.0), Row(T0.AddSeconds(4), "even4", 4.0) }, Query(client, handle, 3, criteria, true, 2));
                // Name NOT LIKE 'e%' AND Value >= 3 AND Value < 4 AND Time = T0+3s
                criteria = new object[] { 3, 1, "e%", 12, -1, null, 7, 2, 3.0, 12, -1, null, 4, 2, 4.0, 12, -1, null, 0, 0, T0.AddSeconds(3) };
                Assert.Equal(new[] { Row(T0.AddSeconds(3), "odd3", 3.0) }, Query(client, handle, 3, criteria));
            }
        }

        [Theory, MemberData(nameof(Databases))]
        public void UpdateSetsNullAndTimeOfTheMatchingRows(string connection)
        {
            using (WireClient client = m_gateway.Connect())
            {
                int handle = Open(client, connection);
                Add(client, handle, T0, "a", 1.5);
                Add(client, handle, T0, "b", 2.5);
                // SET Value = NULL, Time = T0+10s WHERE Name = 'a'
                Assert.Equal(1, (int)client.Call(69, handle, 2, 2, 0, null, T0.AddSeconds(10), 1, 0, 1, "a").GetValue());
                // Ascending on Time now puts b first; the null reads back as DBNull.Value.
                Assert.Equal(new[] { Row(T0, "b", 2.5), Row(T0.AddSeconds(10), "a", DBNull.Value) }, Query(client, handle, 3, new object[0]));
            }
        }

        [Theory, MemberData(nameof(Databases))]
        public void UpdateCurrentChangesTheQueriedRow(string connection)
        {
            using (WireClient client = m_gateway.Connect())
            {
                int handle = Open(client, connection);
                Add(client, handle, T0, "a", 1.5);
                Add(client, handle, T0.AddSeconds(1), "b", 2.5);
                Query(client, handle, 3, new object[0]);
                // Call 70 acts on the rows of the preceding Query and changes b's Value to 9.5;
                // a's row stays as it was.
                Assert.True((bool)client.Call(70, handle, 1, 1, 2, 9.5).GetValue());
                Assert.Equal(new[] { Row(T0, "a", 1.5), Row(T0.AddSeconds(1), "b", 9.5) }, Query(client, handle, 3, new object[0]));
            }
        }

        [Theory, MemberData(nameof(Databases))]
        public void DeleteAndDeleteExRemoveTheRows(string connection)
        {
            using (WireClient client = m_gateway.Connect())
            {
                int handle = Open(client, connection);
                for (int i = 0; i < 5; i++)
                    Add(client, handle, T0.AddSeconds(i), "n" + i, i);
                // Criterion 6, 2, 2.5 is Value > 2.5, which removes n3 and n4: count 2.
                Assert.Equal(2, (int)client.Call(80, handle, 1, 6, 2, 2.5).GetValue());
                // DELETE_EX by the keys Time and Name: two key sets
                Assert.True((bool)client.Call(81, handle, 2, 0, 1, 2, T0, "n0", T0.AddSeconds(2), "n2").GetValue());
                // DELETE_EX above names key columns 0 and 1 and two key sets, which remove n0 and
                // n2; only n1 is left of the five rows.
                Assert.Equal(new[] { Row(T0.AddSeconds(1), "n1", 1.0) }, Query(client, handle, 3, new object[0]));
            }
        }

        [Fact]
        public void DeleteExAnswersAnErrorWhenAKeySetRemovesMoreThanOneRow()
        {
            using (WireClient client = m_gateway.Connect())
            {
                int handle = Open(client, MariaDb);
                Add(client, handle, T0, "a", 1.5);
                Add(client, handle, T0, "b", 1.5);
                // One key column, 2 (Value), with the set 1.5 matches both rows, so the call
                // answers an error.
                Assert.Throws<WireError>(() => client.Call(81, handle, 1, 2, 1, 1.5));
                // The table is still empty afterwards: the error does not bring the rows back.
                Assert.Empty(Query(client, handle, 3, new object[0]));
            }
        }

        [Fact]
        public void OrderByADatetimeTakesItsMilliseconds()
        {
            using (WireClient client = m_gateway.Connect())
            {
                // The third column, Stamp, is opened as a datetime (type 5).
                int handle = Open(client, MariaDb, third: "Stamp", type: 5);
                Assert.True((bool)client.Call(64, handle, 4, T0, "a", T0.AddMilliseconds(200), null).GetValue());
                Assert.True((bool)client.Call(64, handle, 4, T0.AddSeconds(1), "b", T0.AddMilliseconds(100), null).GetValue());
                // The two Stamps differ only by 100 ms, so b comes first only if ordering keeps
                // milliseconds.
                Assert.Equal(new object[] { "b", "a" }, Query(client, handle, 3, new object[0], order: 2).Select(r => r[1]));
            }
        }

        [Theory, MemberData(nameof(Databases))]
        public void TimeCriteriaWithSeparateMillisecondsPickTheRows(string connection)
        {
            using (WireClient client = m_gateway.Connect())
            {
                int handle = Open(client, connection, third: "Stamp", type: 5);
                Assert.True((bool)client.Call(64, handle, 4, T0, "a", T0, null).GetValue());
                Assert.True((bool)client.Call(64, handle, 4, T0.AddMilliseconds(100), "c", null, null).GetValue());
                Assert.True((bool)client.Call(64, handle, 4, T0.AddSeconds(1), "b", null, null).GetValue());
                // Time <> T0; Stamp <> NULL
                Assert.Equal(new object[] { "c", "b" }, Query(client, handle, 3, new object[] { 1, 0, T0 }).Select(r => r[1]));
                // Stamp <> NULL: only a was given a Stamp.
                Assert.Equal(new object[] { "a" }, Query(client, handle, 3, new object[] { 1, 2, null }).Select(r => r[1]));
                // SET Stamp = NULL WHERE Name = 'a', then Stamp = NULL
                Assert.Equal(1, (int)client.Call(69, handle, 1, 2, null, 1, 0, 1, "a").GetValue());
                // Once a's Stamp is null, Stamp = NULL matches all three rows, ordered by Time.
                Assert.Equal(new object[] { "a", "c", "b" }, Query(client, handle, 3, new object[] { 0, 2, null }).Select(r => r[1]));
            }
        }

        [Theory, MemberData(nameof(Databases))]
        public void ATimeOfDayColumnKeepsItsMilliseconds(string connection)
        {
            using (WireClient client = m_gateway.Connect())
            {
                int handle = Open(client, connection, third: "Stamp", type: 5);
                using (System.Data.IDbConnection con = StDB.OpenConnection(new StDBConfig { connection = connection }))
                    Assert.True(StDB.ExecuteCommand(con, "ALTER TABLE " + m_table + (connection == MariaDb ? " MODIFY Stamp TIME" : " ALTER \"Stamp\" TYPE TIME USING \"Stamp\"::time")));
                // 13:14:15.678 must come back as a TimeSpan with its 678 ms.
                TimeSpan time = new TimeSpan(0, 13, 14, 15, 678);
                Assert.True((bool)client.Call(64, handle, 4, T0, "a", time, null).GetValue());
                Assert.Equal(new[] { Row(T0, "a", time) }, Query(client, handle, 3, new object[0]));
            }
        }

        [Theory, MemberData(nameof(Databases))]
        public void AValueThatFailsToConvertLeavesTheNextFieldsInPlace(string connection)
        {
            using (WireClient client = m_gateway.Connect())
            {
                // The first Open makes the third column a string (type 3), so "x" is stored as
                // text. The second Open of the same table reads that column as real.
                Assert.True((bool)client.Call(64, Open(client, connection, type: 3), 4, T0, "a", "x", null).GetValue());
                // Value opened as real reads the text as 0
                Assert.Equal(new[] { Row(0, "a") }, Query(client, Open(client, connection), 2, new object[0], columns: new[] { 2, 1 }));
            }
        }

        [Theory, MemberData(nameof(Databases))]
        public void AQueryFailingOnARowLeavesTheConnectionUsable(string connection)
        {
            using (WireClient client = m_gateway.Connect())
            {
                int handle = Open(client, connection);
                Add(client, handle, T0, "a", 1.5);
                // decimation of the text column Name fails on the first row
                Assert.True((bool)client.Call(34, handle, true, 1000).GetValue());
                // Decimation fails on Name, a text column, so this query answers an error.
                Assert.Throws<WireError>(() => Query(client, handle, 2, new object[0], columns: new[] { 0, 1 }));
                // With decimation off again, the same handle must still add and query.
                Assert.True((bool)client.Call(34, handle, false, 1000).GetValue());
                Add(client, handle, T0.AddSeconds(1), "b", 2.5);
                Assert.Equal(new[] { Row(T0, "a", 1.5), Row(T0.AddSeconds(1), "b", 2.5) }, Query(client, handle, 3, new object[0]));
            }
        }

        [Fact]
        public void DecimationGivesSevenRowsPerInterval()
        {
            using (WireClient client = m_gateway.Connect())
            {
                int handle = Open(client, MariaDb);
                Add(client, handle, T0, "a", 1);
                Add(client, handle, T0.AddMilliseconds(100), "b", 3);
                Add(client, handle, T0.AddSeconds(2), "c", 5);
                Assert.True((bool)client.Call(34, handle, true, 1000).GetValue());
                // sum (count), average, average of squares, first, minimum, maximum, last; stamped with the last time
                DateTime t1 = T0.AddMilliseconds(100), t2 = T0.AddSeconds(2);
                // Interval 1000 ms: a (1) and b (3) fall in the first interval and give count 2,
                // average 2, (1+9)/2 = 5, first 1, min 1, max 3 and last 3. c (5) gives 1, 5, 25,
                // then 5 four times. Both groups are stamped with their last row's time.
                Assert.Equal(new[] { Row(t1, 2), Row(t1, 2.0), Row(t1, 5.0), Row(t1, 1.0), Row(t1, 1.0), Row(t1, 3.0), Row(t1, 3.0),
                    Row(t2, 1), Row(t2, 5.0), Row(t2, 25.0), Row(t2, 5.0), Row(t2, 5.0), Row(t2, 5.0), Row(t2, 5.0) },
                    Query(client, handle, 2, new object[0], columns: new[] { 0, 2 }));
            }
        }

        [Theory, MemberData(nameof(Databases))]
        public void SecondaryQueryDataJoinsTheNextQuery(string connection)
        {
            using (WireClient client = m_gateway.Connect())
            {
                int handle = Open(client, connection);
                Add(client, handle, T0, "a", 1.5);
                // (T0, a) is in the table already and stays out
                Assert.True((bool)client.Call(128, handle, 3, 2, T0, "a", 7.5, T0.AddSeconds(-1), "z", null).GetValue());
                // Of the two rows sent by call 128, only z joins the query: its null Value reads
                // back as DBNull.Value and it sorts before a. The second a, at T0 with 7.5, does
                // not appear.
                Assert.Equal(new[] { Row(T0.AddSeconds(-1), "z", DBNull.Value), Row(T0, "a", 1.5) }, Query(client, handle, 3, new object[0]));
            }
        }

        [Theory, MemberData(nameof(Databases))]
        public void UnknownHandleAndRefusedLoginAnswerErrors(string connection)
        {
            using (WireClient client = m_gateway.Connect())
            {
                int handle = Open(client, connection.Replace("Password=studio", "Password=wrong"), connected: false);
                // Adding on a handle whose login failed answers code -99.
                Assert.Equal(-99, Assert.Throws<WireError>(() => Add(client, handle, T0, "a", 1.5)).Code);
                // Call 17 answers the handle back; after it, adding on that handle still fails.
                Assert.Equal(handle, (int)client.Call(17, handle).GetValue());
                Assert.Throws<WireError>(() => Add(client, handle, T0, "a", 1.5));
            }
        }

        [Fact]
        public void UnknownProviderAnswersErrorsAndTheGatewayStaysUp()
        {
            using (WireClient client = m_gateway.Connect())
            {
                Open(client, "Provider=NoSuchProvider;Server=127.0.0.1", connected: false);
                // A session opened by call 18 with the unknown provider; running SQL on it must
                // fail.
                int session = (int)client.Call(18, 1, "Provider=NoSuchProvider;Server=127.0.0.1", "", "", 0, 0, 30).GetValue();
                Assert.Throws<WireError>(() => client.Call(112, session, "select 1", 0));
                // Forcing collection and finalizers runs any cleanup of the failed objects before
                // the VERSION call checks that the gateway still answers.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                Assert.Equal(5, client.Call(1, 5).GetValue());
            }
        }

        [Fact]
        public void OpenWithAKeyBeyondTheColumnsAnswersTheOpenFailure()
        {
            using (WireClient client = m_gateway.Connect())
            {
                client.Call(1, 5);
                // key column 3 of the columns 0..2
                WireError error = Assert.Throws<WireError>(() => client.Call(16, 2, MariaDb, "", "", 0, m_table, true, false, 0, false, false, false,
                    3, "Time", "Name", "Value", 5, 3, 2, 1, 3, 0));
                // An open failure is answered as code -99 with a "Fail to open database" message.
                Assert.Equal(-99, error.Code);
                Assert.Contains("Fail to open database", error.Message);
            }
        }

        [Fact]
        public void ConfigReadsBackWhatItWrites()
        {
            StDBConfig config = new StDBConfig { retryInterval = 5000, table = m_table, disableSQLVariables = true, enableSecureChannel = true };
            StBuffer buf = new StBuffer();
            config.ToBuffer(buf);
            StDBConfig read = new StDBConfig();
            read.FromBuffer(buf);
            // Also checks that the original object keeps the value it was given after ToBuffer.
            Assert.Equal(5000, config.retryInterval);
            Assert.Equal(5000, read.retryInterval);
            Assert.Equal(m_table, read.table);
            Assert.True(read.disableSQLVariables);
            Assert.True(read.enableSecureChannel);
        }

        [Fact]
        public void CloseServerEndsTheGatewayProcess()
        {
            // One port past the fixture's keeps this process apart from the shared gateway.
            int port = GatewayFixture.Port + 1;
            using (Process gateway = Process.Start(new ProcessStartInfo("mono", "StADOSvr.exe " + port) { WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = false }))
            {
                try
                {
                    TcpClient tcp = null;
                    // Up to 100 tries 200 ms apart; at the hundredth the filter no longer catches,
                    // and the SocketException fails the test.
                    for (int i = 0; tcp == null; i++)
                        try { tcp = new TcpClient("127.0.0.1", port); }
                        catch (SocketException) when (i < 100) { Thread.Sleep(200); }
                    using (tcp)
                    {
                        // A raw frame is written straight to the socket, without WireClient; the
                        // process must exit within 30 s.
                        tcp.GetStream().Write(new byte[] { 2, 1, 0, 0, 0, 0, 1, 0, 0, 0, 31, 31, 3 }, 0, 13);
                        Assert.True(gateway.WaitForExit(30000));
                    }
                }
                finally
                {
                    // Kills the process if it is still running, so no gateway is left holding the
                    // port after a failure.
                    if (!gateway.HasExited)
                        gateway.Kill();
                }
            }
        }
    }
}

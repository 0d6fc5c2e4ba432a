// DB-layer jobs through the running gateway (session opened by LOGIN) against MariaDB and
// PostgreSQL with the shipped StADOSvr.ini profiles; each test works on a table of its own.
using System;
using System.Data;
using Studio.ADOServer.DB;
using Studio.ADOServer.Miscellaneous;
using Xunit;

namespace Gateway.Tests
{
    /// <summary>
    /// Joins the shared gateway collection, so these tests use the same running gateway and don't
    /// run in parallel with the other classes in it.
    /// </summary>
    [Collection("gateway")]
    public class DbLayerTests
    {
        private const string MariaDb = AdoLayerTests.MariaDb, Postgres = AdoLayerTests.Postgres;
        private readonly GatewayFixture m_gateway;
        /// <summary>
        /// xUnit makes a new instance per test, so each test, and each of its MariaDB and
        /// PostgreSQL runs, gets its own table name: "t" plus 12 hex digits of a new Guid.
        /// </summary>
        private readonly string m_table = "t" + Guid.NewGuid().ToString("N").Substring(0, 12);
        public DbLayerTests(GatewayFixture gateway) { m_gateway = gateway; }

        /// <summary>LOGIN (config version 1: plain strings, no retry, query timeout 30 s); gives the handle.</summary>
        private static int Login(WireClient client, string cs) =>
            (int)client.Call(18, 1, cs, "", "", 0, 0, 30).GetValue();

        /// <summary>Appends an untagged parameter (name, type byte, tagged value).</summary>
        private static StBuffer Param(StBuffer body, string name, byte type, object value)
        {
            // The name and type byte go in untagged with Add, while the value goes in tagged with
            // AddValue. Returning the body lets calls chain, as in the SQL cursor test.
            body.Add(name);
            body.Add(type);
            body.AddValue(value);
            return body;
        }

        /// <summary>CREATE_TABLE m_table (id int primary key, name string, val real) with the given flags.</summary>
        private bool Create(WireClient client, int h, int flags, params (string, byte, byte)[] columns)
        {
            // The header fields are command, handle, flags, table name and column count. The count
            // must match the number of column blocks written below.
            StBuffer body = WireClient.Body(116, h, flags, m_table, columns.Length);
            foreach ((string name, byte type, byte colFlags) in columns)
            {
                body.Add(name);
                body.Add(type);
                // Each column block is a name, a type byte, a fixed 0 and its column flags.
                body.Add(0);
                body.Add(colFlags);
            }
            return (bool)client.Call(body).GetValue();
        }

        /// <summary>
        /// Types 1, 2 and 3 go with the int, real and string columns; Param uses the same type
        /// bytes 1 and 2 with int and double values. Only id carries column flag 2.
        /// </summary>
        private static readonly (string, byte, byte)[] Columns = { ("id", 1, 2), ("name", 3, 1), ("val", 2, 1) };

        /// <summary>TABLE_INSERT of rows (id, name, val); gives the rows inserted.</summary>
        private int Insert(WireClient client, int h, int flags, params object[][] rows)
        {
            // The column list is fixed to id, name and val, and values are written row after row.
            // Each row array must therefore hold exactly three values in that order; a null is
            // written through AddValue like any other value.
            StBuffer body = WireClient.Body(120, h, flags, m_table, 3, "id", "name", "val", rows.Length);
            foreach (object[] row in rows)
                foreach (object v in row)
                    body.AddValue(v);
            return (int)client.Call(body).GetValue();
        }

        /// <summary>A session on a fresh table with rows 1 a 1.5, 2 b 2.5, 3 c 3.5.</summary>
        private int Session(WireClient client, string cs)
        {
            int h = Login(client, cs);
            Assert.True(Create(client, h, 1, Columns));
            Assert.Equal(3, Insert(client, h, 0, new object[] { 1, "a", 1.5 }, new object[] { 2, "b", 2.5 }, new object[] { 3, "c", 3.5 }));
            return h;
        }

        /// <summary>
        /// Sends command 117 with flags 0 and the table name, and requires a true answer.
        /// </summary>
        private void Drop(WireClient client, int h) => Assert.True((bool)client.Call(117, h, 0, m_table).GetValue());

        /// <summary>CURSOR_OPEN in table mode (no parameters, all rows); gives cursor, rows and column names.</summary>
        private (int, int, string[]) OpenTable(WireClient client, int h, string where, string order, params string[] columns)
        {
            // After the handle come 30, then 0 for table mode (the SQL cursor below sends 1 here),
            // then table, where, order and column count. An empty column array asks for all
            // columns. After the names come 0 parameters and -1 for all rows.
            StBuffer body = WireClient.Body(96, h, 30, 0, m_table, where, order, columns.Length);
            foreach (string c in columns)
                body.AddValue(c);
            body.AddValue(0);
            body.AddValue(-1);
            return ReadCursor(client.Call(body));
        }

        private static (int, int, string[]) ReadCursor(StBuffer answer)
        {
            // The open answer is the cursor, the row count and the column count, then four values
            // per column. Only the first of the four, the name, is kept; the other three are read
            // only to stay aligned.
            int cursor = (int)answer.GetValue(), rows = (int)answer.GetValue();
            string[] names = new string[(int)answer.GetValue()];
            for (int i = 0; i < names.Length; i++)
            {
                names[i] = (string)answer.GetValue();
                answer.GetValue(); answer.GetValue(); answer.GetValue();
            }
            return (cursor, rows, names);
        }

        /// <summary>CURSOR_FETCH of a window of rows with cols values each.</summary>
        private static object[][] Fetch(WireClient client, int h, int cursor, int start, int max, int cols)
        {
            StBuffer answer = client.Call(98, h, cursor, start, max);
            // The fetch answer is a row count followed by that many rows of values. cols must
            // equal the cursor's column count, or every later value is read from the wrong place.
            object[][] rows = new object[(int)answer.GetValue()][];
            for (int i = 0; i < rows.Length; i++)
            {
                rows[i] = new object[cols];
                for (int j = 0; j < cols; j++)
                    rows[i][j] = answer.GetValue();
            }
            return rows;
        }

        [Theory, InlineData(MariaDb, "`"), InlineData(Postgres, "\"")]
        public void LoginGivesPropertiesUntilLogout(string cs, string delimiter)
        {
            using (WireClient client = m_gateway.Connect())
            {
                int h = Login(client, cs);
                StBuffer answer = client.Call(20, h);
                // The properties answer starts with the handle, 5, the property name and the
                // delimiter expected for this database.
                Assert.Equal(new object[] { h, 5, "TableDelimiterPrefix", delimiter }, new[] { answer.GetValue(), answer.GetValue(), answer.GetValue(), answer.GetValue() });
                Assert.Equal(h, (int)client.Call(19, h).GetValue());
                StBuffer closed = client.Call(20, h);
                // After command 19, the same handle answers -1 and 0, so the session is gone.
                Assert.Equal(new object[] { -1, 0 }, new[] { closed.GetValue(), closed.GetValue() });
            }
        }

        [Theory, InlineData(MariaDb), InlineData(Postgres)]
        public void SessionCreatesReadsChangesAndDrops(string cs)
        {
            using (WireClient client = m_gateway.Connect())
            {
                int h = Session(client, cs);
                (int cursor, int rows, string[] names) = OpenTable(client, h, "", "id");
                Assert.Equal(3, rows);
                Assert.Equal(new[] { "id", "name", "val" }, names);
                // Start is zero-based: with the rows ordered by id, start 1 and max 1 give the
                // second row, id 2.
                Assert.Equal(new object[] { 2, "b", 2.5 }, Fetch(client, h, cursor, 1, 1, 3)[0]);
                // Command 99 with operation 1 changes a row: row 0, one column, column index 1
                // (name), new value "z". Id 1 becomes "z".
                Assert.True((bool)client.Call(99, h, cursor, 1, 0, 1, 1, "z").GetValue());
                // Operation 2 deletes: row 1 with no columns, which removes id 2.
                Assert.True((bool)client.Call(99, h, cursor, 2, 1, 0).GetValue());
                // Any other operation, here 0, comes back as a wire error with exactly this
                // message.
                Assert.Equal("-22: Unsupported command", Assert.Throws<WireError>(() => client.Call(99, h, cursor, 0, 0, 1, 1, "n")).Message);
                Assert.Equal(cursor, (int)client.Call(97, h, cursor).GetValue());
                // Parameters are matched by name: @id is appended before @v although the text uses
                // @v first. Only ids 1 and 3 are left, so id < 3 hits id 1 alone and the call
                // reports 1 row.
                StBuffer exec = Param(WireClient.Body(112, h, "update " + m_table + " set val = @v where id < @id", 2), "@id", 1, 3);
                Assert.Equal(1, (int)client.Call(Param(exec, "@v", 2, 9.0)).GetValue());
                (cursor, rows, names) = OpenTable(client, h, "", "id");
                // A new cursor shows the change, the delete and the update together: id 1 has "z"
                // and 9.0, and id 2 is gone.
                Assert.Equal(new[] { new object[] { 1, "z", 9.0 }, new object[] { 3, "c", 3.5 } }, Fetch(client, h, cursor, 0, 5, 3));
                Drop(client, h);
                Assert.Equal(h, (int)client.Call(19, h).GetValue());
            }
        }

        [Theory, InlineData(MariaDb), InlineData(Postgres)]
        public void CreateTableAddsMissingColumnsAndCreatesAgainAfterDrop(string cs)
        {
            using (WireClient client = m_gateway.Connect())
            {
                int h = Session(client, cs);
                // Creating the existing table again with flags 1 answers false. With flags 3 it
                // answers true and adds the missing extra column after the existing ones, as the
                // next cursor shows.
                Assert.False(Create(client, h, 1, Columns));
                Assert.True(Create(client, h, 3, ("id", 1, 2), ("extra", 3, 1)));
                Assert.Equal(new[] { "id", "name", "val", "extra" }, OpenTable(client, h, "", "").Item3);
                Drop(client, h);
                // After a drop, flags 1 creates the table again.
                Assert.True(Create(client, h, 1, Columns));
                Drop(client, h);
            }
        }

        [Theory, InlineData(MariaDb), InlineData(Postgres)]
        public void TableInsertSkipsFailingRowsOnlyWhenAsked(string cs)
        {
            using (WireClient client = m_gateway.Connect())
            {
                int h = Session(client, cs);
                // With flags 0 the duplicate id 1 raises a wire error. With flags 1 that row is
                // skipped, the null-name row 4 goes in, and the answer counts 1.
                Assert.Throws<WireError>(() => Insert(client, h, 0, new object[] { 1, "dup", 0.0 }));
                Assert.Equal(1, Insert(client, h, 1, new object[] { 1, "dup", 0.0 }, new object[] { 4, null, 4.5 }));
                (int cursor, int rows, _) = OpenTable(client, h, "name IS NULL", "", "id", "name");
                // The null name comes back as DBNull.Value.
                Assert.Equal(new object[] { 4, DBNull.Value }, Fetch(client, h, cursor, 0, 1, 2)[0]);
                Drop(client, h);
            }
        }

        [Theory, InlineData(MariaDb), InlineData(Postgres)]
        public void TableCursorSelectsColumnsWhereAndOrderAndKeepsKeyForChanges(string cs)
        {
            using (WireClient client = m_gateway.Connect())
            {
                int h = Session(client, cs);
                (int cursor, int rows, string[] names) = OpenTable(client, h, "val > 2", "name DESC", "name");
                Assert.Equal(new[] { "name" }, names);
                Assert.Equal(new[] { new object[] { "c" }, new object[] { "b" } }, Fetch(client, h, cursor, 0, 5, 1));
                // Row 1 of this cursor is "b", changed through column 0 to "y". The change reaches
                // id 2 although id isn't among the cursor's columns, as the reopen ordered by id
                // confirms.
                Assert.True((bool)client.Call(99, h, cursor, 1, 1, 1, 0, "y").GetValue());
                (cursor, rows, names) = OpenTable(client, h, "", "id", "name");
                Assert.Equal(new[] { new object[] { "a" }, new object[] { "y" }, new object[] { "c" } }, Fetch(client, h, cursor, 0, 5, 1));
                Drop(client, h);
            }
        }

        [Theory, InlineData(MariaDb), InlineData(Postgres)]
        public void SqlCursorBindsParametersByNameAndFetchesInWindows(string cs)
        {
            using (WireClient client = m_gateway.Connect())
            {
                int h = Session(client, cs);
                // Mode 1 sends SQL text with 2 parameters. The rows come out a, b, c: b through
                // val = 2.5, c through @id + 2 = 3, and a only because @ID also takes @id's value
                // 1, so parameter names match without regard to case.
                StBuffer body = WireClient.Body(96, h, 30, 1, "select name from " + m_table + " where val = @v or id = @ID or id = @id + 2 order by id", 2);
                // The -1 after the parameters asks for all rows, as in OpenTable.
                Param(Param(body, "@id", 1, 1), "@v", 2, 2.5).AddValue(-1);
                (int cursor, int rows, _) = ReadCursor(client.Call(body));
                Assert.Equal(3, rows);
                // Windows: start 0 with max 2 gives a and b; start 2 with max 2 gives only c,
                // because the cursor holds three rows.
                Assert.Equal(new[] { new object[] { "a" }, new object[] { "b" } }, Fetch(client, h, cursor, 0, 2, 1));
                Assert.Equal(new[] { new object[] { "c" } }, Fetch(client, h, cursor, 2, 2, 1));
                Drop(client, h);
            }
        }

        [Theory, InlineData(MariaDb), InlineData(Postgres)]
        public void SecondLoginOnTheSameStringSurvivesTheOthersLogout(string cs)
        {
            using (WireClient first = m_gateway.Connect())
            using (WireClient second = m_gateway.Connect())
            using (WireClient third = m_gateway.Connect())
            {
                // Both clients log in with the same connection string. The first logs out before
                // the second reads, and the second still sees its three rows.
                int h1 = Login(first, cs), h2 = Session(second, cs);
                first.Call(19, h1);
                Assert.Equal(3, OpenTable(second, h2, "", "").Item2);
                int h3 = Login(third, cs);
                // The third session drops the table after the second has logged out, so it still
                // works on its own.
                second.Call(19, h2);
                Drop(third, h3);
            }
        }

        [Theory, InlineData(MariaDb), InlineData(Postgres)]
        public void CursorDeleteThatMatchesNoRowKeepsTheRow(string cs)
        {
            using (WireClient client = m_gateway.Connect())
            {
                int h = Login(client, cs);
                // This test uses create flags 0, unlike Session, and its second row has a null
                // name.
                Assert.True(Create(client, h, 0, Columns));
                Assert.Equal(2, Insert(client, h, 0, new object[] { 1, "a", 1.5 }, new object[] { 2, null, 2.5 }));
                (int cursor, int rows, _) = OpenTable(client, h, "", "id");
                // The delete of row 1, the null-name row, answers true, yet the fetch and a fresh
                // cursor both still show two rows.
                Assert.True((bool)client.Call(99, h, cursor, 2, 1, 0).GetValue());
                Assert.Equal(new[] { new object[] { 1, "a", 1.5 }, new object[] { 2, DBNull.Value, 2.5 } }, Fetch(client, h, cursor, 0, 5, 3));
                Assert.Equal(2, OpenTable(client, h, "", "").Item2);
                Drop(client, h);
            }
        }

        [Fact]
        public void CursorChangeSkipsAReadOnlyFirstColumn()
        {
            using (WireClient client = m_gateway.Connect())
            {
                int h = Session(client, Postgres);
                (int cursor, int rows, string[] names) = OpenTable(client, h, "", "id", "val * 2", "name");
                // The cursor's first column is the expression val * 2. The change sets row 1
                // through columns 0 and 1 to 9.0 and "y"; only name changes, and val stays 2.5.
                Assert.True((bool)client.Call(99, h, cursor, 1, 1, 2, 0, 1, 9.0, "y").GetValue());
                (cursor, rows, names) = OpenTable(client, h, "", "id", "name", "val");
                Assert.Equal(new object[] { "y", 2.5 }, Fetch(client, h, cursor, 1, 1, 2)[0]);
                Drop(client, h);
            }
        }

        [Theory, InlineData(MariaDb), InlineData(Postgres)]
        public void TableQueryWithoutColumnListAndInsertOfANullValue(string cs)
        {
            using (WireClient client = m_gateway.Connect())
            {
                int h = Session(client, cs);
                // The handle from the wire login also resolves in this process through
                // StDBConnectionManager, so the same session can be driven directly.
                StDBConnection connection = StDBConnectionManager.GetConnection(h);
                // A null column list still opens all three rows.
                int query = connection.OpenQuery(m_table, null, "", "id", new StDBParam[0], -1);
                Assert.Equal(3, connection.GetQuery(query).RowCount);
                connection.CloseQuery(query);
                // A direct TableInsert with flags 1 inserts one row whose name is null. The wire
                // cursor then finds id 4 through name IS NULL.
                Assert.Equal(1, StDBTable.TableInsert(connection, m_table, new[] { "id", "name", "val" }, new object[] { new object[] { 4, null, 4.5 } }, 1));
                (int cursor, int rows, _) = OpenTable(client, h, "name IS NULL", "", "id");
                Assert.Equal(new object[] { 4 }, Fetch(client, h, cursor, 0, 1, 1)[0]);
                Drop(client, h);
            }
        }

        [Fact]
        public void ConfigKeepsItsRetryIntervalAndQuotesCredentials()
        {
            StDBConnectionConfig config = new StDBConnectionConfig { ConnectionString = "Provider=Npgsql;Host=127.0.0.1;Database=studio", User = "studio", Password = "studio", RetryInterval = 5000 };
            StBuffer buffer = new StBuffer();
            config.ToBuffer(buffer);
            StDBConnectionConfig back = new StDBConnectionConfig();
            back.FromBuffer(buffer);
            // RetryInterval survives ToBuffer and FromBuffer, and the source keeps its own value.
            Assert.Equal(new[] { 5000, 5000 }, new[] { config.RetryInterval, back.RetryInterval });
            // Translation drops the Provider part and appends User ID and Password, each after ";
            // ".
            Assert.Equal("Host=127.0.0.1;Database=studio; User ID=studio; Password=studio", new StDBConnection(config).TranslatedConnectionString(true));
            config.Password = "pa;ss=word";
            // A password that holds ; and = is wrapped in double quotes.
            Assert.Equal("Host=127.0.0.1;Database=studio; User ID=studio; Password=\"pa;ss=word\"", new StDBConnection(config).TranslatedConnectionString(true));
            config.ConnectionString = "Driver={MariaDB Unicode};Server=127.0.0.1;Database=studio";
            // For a Driver= string, the password goes in braces instead.
            Assert.Equal("Driver={MariaDB Unicode};Server=127.0.0.1;Database=studio; User ID=studio; Password={pa;ss=word}", new StDBConnection(config).TranslatedConnectionString(true));
        }

        [Fact]
        public void PooledConnectionFoundClosedIsReopenedForAllItsUsers()
        {
            // Appending the table name as Application Name gives this connection string, and so
            // its pool, a value that no other test uses.
            StDBConnectionConfig config = new StDBConnectionConfig { ConnectionString = Postgres + ";Application Name=" + m_table };
            StDBConnection first = new StDBConnection(config), second = new StDBConnection(config);
            first.Open();
            // The first one's underlying connection is closed behind its back. Opening the second
            // still succeeds, first.Close answers true, and the second stays open until its own
            // Close.
            first.IDbConnection.Close();
            second.Open();
            Assert.True(first.Close());
            Assert.Equal(ConnectionState.Open, second.IDbConnection.State);
            Assert.True(second.Close());
        }
    }
}

// Historian jobs through the running gateway and the historian stand-in (stubs/aahClientManaged):
// a handle on server "localhost" with a real tag and a string tag, each test under its own
// namespace so values stored by earlier runs stay apart.
using System;
using Studio.ADOServer.Miscellaneous;
using Xunit;

namespace Gateway.Tests
{
    [Collection("gateway")]
    public class HistorianTests
    {
        /// <summary>
        /// This timestamp has unspecified kind and is used for every stored value and query bound;
        /// Row converts it to local time as if it were UTC, because that is how the registers are
        /// compared.
        /// </summary>
        private static readonly DateTime T0 = new DateTime(2024, 3, 5, 13, 14, 15);
        private readonly GatewayFixture m_gateway;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh namespace of "T"
        /// plus 32 hex digits, and values stored by other tests or runs cannot show up in its
        /// queries.
        /// </summary>
        private readonly string m_ns = "T" + Guid.NewGuid().ToString("N");
        public HistorianTests(GatewayFixture gateway) { m_gateway = gateway; }

        /// <summary>WW_OPEN (client version 5: ranges too) of tags Temp (real, 0..100 C) and Text (string); gives handle and connected.</summary>
        private (int, bool) Open(WireClient client, string user = "historian")
        {
            // Version 5 is announced first on the connection, and the WW_OPEN answer is then read
            // as the handle followed by the connected flag, in that order.
            client.Call(1, 5);
            // After the namespace and the flags, 2 is the tag count, followed by both tag names
            // and then their attributes as the summary lists them.
            StBuffer answer = client.Call(21, 3, "localhost", WireClient.Obfuscate(user), WireClient.Obfuscate("secret"), m_ns, false, true, "", "", false, "",
                2, "Temp", "Text", 2, 3, 0.0, 0.0, 100.0, 0.0, "", "", "C", "");
            return ((int)answer.GetValue(), (bool)answer.GetValue());
        }

        private static void Add(WireClient client, int handle)
        {
            // After the count 4 come four groups of tag, value, time and quality: Temp 1.5 at T0
            // and 2.5 at T0+1 s, both with quality 192; Text "a" at T0 with 192 and "b" at T0+1 s
            // with quality 0.
            client.Call(65, handle, 4, 0, 1.5, T0, 192, 1, "a", T0, 192, 0, 2.5, T0.AddSeconds(1), 192, 1, "b", T0.AddSeconds(1), 0);
        }

        /// <summary>SET_DECIMATION (500 ms: resolution 1 s), WW_QUERY over T0..T0+2 s, then GET_REGISTERS.</summary>
        private static object[][] Query(WireClient client, int handle, int seconds = 2)
        {
            Assert.True((bool)client.Call(34, handle, true, 500).GetValue());
            // WW_QUERY answers the row count; at 1 s resolution over T0..T0+2 s, cyclic retrieval
            // gives rows at 0, 1 and 2 s for each of the two tags, which makes 6.
            int rows = (int)client.Call(35, handle, T0, T0.AddSeconds(seconds)).GetValue();
            // GET_REGISTERS is asked for up to 100 registers; the answer is a count, then time,
            // tag, value and quality for each register, read in that order.
            StBuffer answer = client.Call(48, handle, -1, 100);
            object[][] registers = new object[(int)answer.GetValue()][];
            for (int i = 0; i < registers.Length; i++)
                registers[i] = new[] { answer.GetValue(), answer.GetValue(), answer.GetValue(), answer.GetValue() };
            // Every row must come back in this one call; 100 covers the at most 6 rows these tests
            // produce.
            Assert.Equal(rows, registers.Length);
            return registers;
        }

        private static object[] Row(int second, int tag, object value, int quality) =>
            new[] { T0.AddSeconds(second).ToLocalTime(), tag, value, quality };

        [Fact]
        public void OpenAnswersConnectedHandle()
        {
            using (WireClient client = m_gateway.Connect())
            {
                (int handle, bool connected) = Open(client);
                Assert.True(connected);
                // Command 17, which these tests use to close a handle, answers with the handle it
                // was given.
                Assert.Equal(handle, (int)client.Call(17, handle).GetValue());
            }
        }

        [Fact]
        public void AddedValuesComeBackCyclicThroughQueryAndGetRegisters()
        {
            using (WireClient client = m_gateway.Connect())
            {
                (int handle, _) = Open(client);
                Add(client, handle);
                // No value is stored at second 2, so cyclic retrieval repeats the last one: 2.5
                // for Temp, and "b" with its quality 0 for Text.
                Assert.Equal(new[] { Row(0, 0, 1.5, 192), Row(1, 0, 2.5, 192), Row(2, 0, 2.5, 192), Row(0, 1, "a", 192), Row(1, 1, "b", 0), Row(2, 1, "b", 0) },
                    Query(client, handle));
            }
        }

        [Fact]
        public void FullRetrievalModeGivesTheStoredValues()
        {
            using (WireClient client = m_gateway.Connect())
            {
                (int handle, _) = Open(client);
                Add(client, handle);
                // Command 133 with 2 switches the handle to full retrieval, so only the four
                // stored values come back and the repeated second-2 rows are gone.
                Assert.True((bool)client.Call(133, handle, 2).GetValue());
                Assert.Equal(new[] { Row(0, 0, 1.5, 192), Row(1, 0, 2.5, 192), Row(0, 1, "a", 192), Row(1, 1, "b", 0) }, Query(client, handle));
            }
        }

        [Fact]
        public void StoredValuesOutliveClose()
        {
            using (WireClient client = m_gateway.Connect())
            {
                (int handle, _) = Open(client);
                Add(client, handle);
                client.Call(17, handle);
                // After the close, a query on the old handle answers 0 rows.
                Assert.Equal(0, (int)client.Call(35, handle, T0, T0.AddSeconds(2)).GetValue());
                (handle, _) = Open(client);
                // A new open on the same namespace sees all six cyclic rows, which shows the
                // values were stored and not only held by the closed handle.
                Assert.Equal(6, Query(client, handle).Length);
            }
        }

        [Fact]
        public void QueryWithNoRowsGivesNoRegisters()
        {
            using (WireClient client = m_gateway.Connect())
            {
                (int handle, _) = Open(client);
                // Nothing was added to this namespace, so WW_QUERY answers 0 and GET_REGISTERS a
                // count of 0.
                Assert.Empty(Query(client, handle));
            }
        }

        /// <summary>Database and historian handles come from one counter: a full round of it through opens and closes of one kind never hands out an open handle of the other kind.</summary>
        [Fact]
        public void HandlesOfDatabaseAndHistorianConnectionsNeverClash()
        {
            Func<WireClient, int> openDb = c =>
            {
                c.Call(1, 5);
                // The provider name does not exist, yet command 16 still answers an int; the test
                // treats it as a handle and closes it with 17.
                return (int)c.Call(16, 2, "Provider=NoSuchProvider;Server=127.0.0.1", "", "", 0, "t", false, false, 0, false, false, false, 1, "Name", 3, 0, 0).GetValue();
            };
            using (WireClient client = m_gateway.Connect())
            using (WireClient dbClient = m_gateway.Connect())
            using (WireClient other = m_gateway.Connect())
            {
                (int ww, _) = Open(client);
                int db = openDb(dbClient);
                // ww and db stay open on their own connections while 0x3FF (1023) opens and closes
                // of the other kind run on a third connection; getting a handle equal to a held
                // one would mean it was handed out twice.
                for (int i = 0; i < 0x3FF; i++)
                {
                    (int handle, _) = Open(other);
                    Assert.NotEqual(db, handle);
                    other.Call(17, handle);
                }
                for (int i = 0; i < 0x3FF; i++)
                {
                    int handle = openDb(other);
                    Assert.NotEqual(ww, handle);
                    other.Call(17, handle);
                }
            }
        }

        [Fact]
        public void FailedConnectionIsReportedAsError()
        {
            string root = Environment.GetEnvironmentVariable("HISTORIAN_STORE");
            // Pointing HISTORIAN_STORE at the test assembly file instead of a folder makes the
            // open fail; the finally block puts the earlier value back, and a null there removes
            // the variable again.
            Environment.SetEnvironmentVariable("HISTORIAN_STORE", typeof(HistorianTests).Assembly.Location);
            try
            {
                // The failed open has to come back as a WireError with code -99.
                using (WireClient client = m_gateway.Connect())
                    Assert.Equal(-99, Assert.Throws<WireError>(() => Open(client, "nobody")).Code);
            }
            finally
            {
                Environment.SetEnvironmentVariable("HISTORIAN_STORE", root);
            }
        }
    }
}

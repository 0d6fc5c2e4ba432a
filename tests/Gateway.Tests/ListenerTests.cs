using Xunit;

namespace Gateway.Tests
{
    [Collection("gateway")]
    public class ListenerTests
    {
        private readonly GatewayFixture m_gateway;
        public ListenerTests(GatewayFixture gateway) { m_gateway = gateway; }

        [Fact]
        public void VersionAnswersFive()
        {
            using (WireClient client = m_gateway.Connect())
                Assert.Equal(5, client.Call(1, 5).GetValue());
        }

        [Fact]
        public void UnknownCommandAnswersProtocolError()
        {
            using (WireClient client = m_gateway.Connect())
            {
                Assert.Equal(-2, Assert.Throws<WireError>(() => client.Call(200)).Code);
                Assert.Equal(5, client.Call(1, 5).GetValue());
            }
        }
    }
}

/*
 * Verifies that a Form2Host built from saved ServerInfo accepts a client on that info's port and
 * writes a true State to its output.
 */
using Xunit;

namespace TcpTransmissionTool.Tests
{
    public class StartTests
    {
        [Fact]
        public void Form2ListensWhereTheSavedServerInfoSays()
        {
            ServerInfo saved = Form2Host.Local();
            // The nested usings dispose the client before the host, so both stay open while the
            // assertions run.
            using (var host = new Form2Host(saved))
            using (var client = Form2Host.Connect("127.0.0.2", saved.Port))
            {
                Assert.True(client.Connected);
                Assert.Contains("\"State\":true", host.Output);
            }
        }
    }
}

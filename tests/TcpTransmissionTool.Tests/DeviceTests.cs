using System.Net.Sockets;
using System.Text;
using Xunit;

namespace TcpTransmissionTool.Tests
{
    public class DeviceTests
    {
        private static string Receive(Socket socket)
        {
            var buffer = new byte[256];
            int n = socket.Receive(buffer);
            // BitConverter gives "01-03-…" in uppercase. Replacing the dashes gives the same form
            // that RuleTests.Hex reads, for example "01 03".
            return System.BitConverter.ToString(buffer, 0, n).Replace('-', ' ');
        }

        [Fact]
        public void ADeviceLogsInWithTheLoginStringAndIsRefusedWithoutIt()
        {
            ServerInfo info = Form2Host.Local();
            using (var host = new Form2Host(info))
            using (var device = Form2Host.Connect("127.0.0.2", info.Port))
            using (var stranger = Form2Host.Connect("127.0.0.3", info.Port))
            {
                device.Send(Encoding.UTF8.GetBytes("RTU&123456&42"));
                Assert.True(host.WaitForOutput("\"Id\":\"42\""));
                stranger.Send(Encoding.UTF8.GetBytes("hello"));
                // A Receive of 0 bytes means the server closed the stranger's connection after its
                // failed login.
                Assert.Equal(0, stranger.Receive(new byte[16]));
                // The stranger never logged in, so its Id is its endpoint and its Name is empty.
                // State 0 matches Disconnect's position in SocketState.
                Assert.True(host.WaitForOutput("\"Ip\":\"" + stranger.LocalEndPoint + "\",\"Id\":\"" + stranger.LocalEndPoint + "\",\"Name\":\"\",\"State\":0"));
                host.Type("GetDevicesInfo");
                // "([{" marks an array passed to a page call, which is the device list. Cutting
                // the output there keeps the earlier events that mention the stranger out of the
                // checks.
                Assert.True(host.WaitForOutput("([{"));
                string list = host.Output.Substring(host.Output.IndexOf("([{"));
                Assert.Contains(device.LocalEndPoint.ToString(), list);
                Assert.DoesNotContain(stranger.LocalEndPoint.ToString(), list);
            }
        }

        [Fact]
        public void AMasterFrameReachesTheDeviceAsRtuAndTheAnswerComesBackAsTcp()
        {
            ServerInfo info = Form2Host.Local();
            using (var host = new Form2Host(info))
            using (var device = Form2Host.Connect("127.0.0.2", info.Port))
            using (var master = Form2Host.Connect("127.0.0.1", info.Port))
            {
                device.Send(Encoding.UTF8.GetBytes("RTU&123456&42"));
                Assert.True(host.WaitForOutput("\"Id\":\"42\""));
                // A 12-byte Modbus TCP read request: transaction 0001, protocol 0000, length 0006,
                // unit 01, function 03, start 0000, count 0002. The device should receive the six
                // bytes after the header followed by the CRC C4 0B.
                master.Send(RuleTests.Hex("00 01 00 00 00 06 01 03 00 00 00 02"));
                Assert.Equal("01 03 00 00 00 02 C4 0B", Receive(device));
                device.Send(RuleTests.Hex("01 03 04 00 0A 00 14 DA 3E"));
                // The device's reply loses its CRC and gains the request's transaction id 0001
                // with length 0007, which covers the unit, function, byte count and four data
                // bytes.
                Assert.Equal("00 01 00 00 00 07 01 03 04 00 0A 00 14", Receive(master));
            }
        }

        [Fact]
        public void ADeviceThatClosesIsRemovedWithItsLastState()
        {
            ServerInfo info = Form2Host.Local();
            using (var host = new Form2Host(info))
            {
                string ip;
                using (var device = Form2Host.Connect("127.0.0.2", info.Port))
                {
                    ip = device.LocalEndPoint.ToString();
                    device.Send(Encoding.UTF8.GetBytes("RTU&123456&42"));
                    Assert.True(host.WaitForOutput("\"Id\":\"42\""));
                }
                // After the device socket is disposed, the last state pushed still has Id 42 and
                // has State 0.
                Assert.True(host.WaitForOutput("{\"Ip\":\"" + ip + "\",\"Id\":\"42\",\"Name\":null,\"State\":0"));
                host.Type("GetDevicesInfo");
                // An empty list shows that the closed device was removed.
                Assert.True(host.WaitForOutput("([])"));
            }
        }

        [Fact]
        public void ASilentDeviceIsReportedAtTheTimersNextTick()
        {
            ServerInfo info = Form2Host.Local();
            // With a one-second offline limit the device goes stale quickly. The 15-second wait
            // allows for the timer's own interval, which the test does not set.
            info.DeviceOfflineTimeSec = 1;
            using (var host = new Form2Host(info))
            using (var device = Form2Host.Connect("127.0.0.2", info.Port))
            {
                device.Send(Encoding.UTF8.GetBytes("RTU&123456&42"));
                Assert.True(host.WaitForOutput(device.LocalEndPoint + "连接超时!", 15000));
            }
        }
    }
}

/*
 * Unit tests of ModbusRtuSocketProtocol's frame conversions and of ServerInfo.ValidateLoginData,
 * run without a server. The protocol is built with a null server and token, and these conversions
 * run with that.
 */
using Xunit;

namespace TcpTransmissionTool.Tests
{
    public class RuleTests
    {
        private readonly ModbusRtuSocketProtocol modbus = new ModbusRtuSocketProtocol(null, null, new ServerInfo());

        internal static byte[] Hex(string hex)
        {
            // Parses space-separated hex pairs, so "01 0A" gives {0x01, 0x0A}.
            return System.Array.ConvertAll(hex.Split(' '), b => System.Convert.ToByte(b, 16));
        }

        [Fact]
        public void ModbusConversions()
        {
            // The CRC is computed over the first six bytes and returned as the two bytes that are
            // appended to the RTU frame.
            Assert.Equal(Hex("C4 0B"), modbus.ModbusCRC16(Hex("01 03 00 00 00 02"), 6));
            byte[] tcp = Hex("12 34 00 00 00 06 01 03 00 00 00 02");
            Assert.Equal(0x1234, modbus.GetModbusTcpTransId(tcp));
            Assert.Equal(Hex("01 03 00 00 00 02 C4 0B"), modbus.ModbusTcpToRtu(tcp));
            Assert.Equal(Hex("12 34 00 00 00 07 01 03 04 00 0A 00 14"), modbus.ModbusRtuToTcp(Hex("01 03 04 00 0A 00 14 DA 3E"), 0x1234));
        }

        [Fact]
        public void AFrameTooShortPassesUnchanged()
        {
            // Eleven bytes is one short of a full read request, so ModbusTcpToRtu returns the same
            // array instance and the transaction id is -1.
            byte[] tcp = Hex("00 01 00 00 00 05 01 03 00 00 00");
            Assert.Same(tcp, modbus.ModbusTcpToRtu(tcp));
            Assert.Equal(-1, modbus.GetModbusTcpTransId(tcp));
            // A five-byte RTU reply is also returned unchanged by ModbusRtuToTcp.
            byte[] rtu = Hex("01 83 02 C0 F1");
            Assert.Same(rtu, modbus.ModbusRtuToTcp(rtu, 1));
        }

        [Fact]
        public void LoginDataMustStartWithUsernameAndPassword()
        {
            var info = new ServerInfo { Username = "U", Password = "P" };
            // Login data must begin with "Username&Password&". The field after that is not checked
            // here, and null is rejected instead of throwing.
            Assert.True(info.ValidateLoginData("U&P&7"));
            Assert.False(info.ValidateLoginData("U&X&7"));
            Assert.False(info.ValidateLoginData(null));
        }
    }
}

/*
 * Bridges a Modbus TCP master connecting from loopback with remote RTU devices on the same server.
 * Non-master peers must first send a login string checked by ServerInfo. Each frame from the
 * master can be turned into RTU form (header stripped, CRC appended) and is broadcast to every
 * non-master connection, which records the transaction id. A device reply is wrapped back into TCP
 * form with that id and sent to the master's IP.
 */
using MyTool;
using SocketServer;
using System;
using System.Text;

namespace TcpTransmissionTool
{
    public class ModbusRtuSocketProtocol : BaseSocketProtocol
    {
        private ServerInfo SvrInfo;

        /// <summary>
        /// Matched as a prefix of the RemoteEndPoint text "ip:port", so a master on loopback is
        /// recognised whatever its port.
        /// </summary>
        public const string MODBUS_MASTER_IP = "127.0.0.1";

        /// <summary>
        /// Frames shorter than these lengths are passed through unchanged by the converters.
        /// </summary>
        public const int MODBUS_TCP_MINLEN = 12;
        public const int MODBUS_RTU_MINLEN = 6;

        public bool ModbusMasterConnected { get; set; } = false;
        /// <summary>
        /// When false, frames go between master and devices without header or CRC rewriting, and no
        /// transaction id is recorded.
        /// </summary>
        public bool ModbusTcpRtuChange = true;
        public ModbusRtuSocketProtocol(AsyncSocketServer asyncSocketServer, AsyncSocketUserToken asyncSocketUserToken, ServerInfo serverInfo) : base(asyncSocketServer, asyncSocketUserToken)
        {
            m_socketFlag = "";
            SvrInfo = serverInfo;
        }

        private bool IsModbusMaster(string ip)
        {
            return ip?.StartsWith(MODBUS_MASTER_IP) == true;
        }

        /// <summary>
        /// Modbus CRC-16 (initial 0xFFFF, reflected polynomial 0xA001) over the first len bytes,
        /// returned low byte first as RTU frames carry it; len 0 or less gives two zero bytes.
        /// </summary>
        public byte[] ModbusCRC16(byte[] data, int len)
        {
            if (len > 0)
            {
                ushort crc = 0xFFFF;

                for (int i = 0; i < len; i++)
                {
                    crc = (ushort)(crc ^ (data[i]));
                    for (int j = 0; j < 8; j++)
                    {
                        crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                    }
                }
                byte hi = (byte)((crc & 0xFF00) >> 8);  //高位置
                byte lo = (byte)(crc & 0x00FF);         //低位置 
                return new byte[] { lo, hi };
            }
            return new byte[2];
        }

        public int GetModbusTcpTransId(byte[] buffer)
        {
            if (buffer.Length >= MODBUS_TCP_MINLEN)
            {
                // The transaction id is the big-endian first two bytes, e.g. 0x00 0x05 gives 5.
                return buffer[0] * 0x100 + buffer[1];
            }
            return -1;
        }

        public byte[] ModbusTcpToRtu(byte[] buffer)
        {
            if (buffer.Length < MODBUS_TCP_MINLEN)
            {
                return buffer;
            }
            else
            {
                // Drops the 6 bytes of transaction id, protocol id and length, keeps the unit id
                // as the RTU address and adds 2 CRC bytes: 00 01 00 00 00 06 01 03 00 00 00 0A
                // becomes 01 03 00 00 00 0A plus its CRC, 8 bytes.
                byte[] rtu = new byte[buffer.Length - 4];
                Array.Copy(buffer, 6, rtu, 0, rtu.Length - 2);
                var crc = ModbusCRC16(rtu, rtu.Length - 2);
                Array.Copy(crc, 0, rtu, rtu.Length - 2, 2);

                return rtu;
            }
        }
        public byte[] ModbusRtuToTcp(byte[] buffer, int transId)
        {
            if (buffer.Length < MODBUS_RTU_MINLEN)
                return buffer;
            else
            {
                // The result is 4 bytes longer: 6 header bytes are added and the 2 CRC bytes are
                // dropped; e.g. a 7-byte reply becomes 11 bytes with length field 5.
                byte[] tcp = new byte[buffer.Length + 4];
                tcp[0] = (byte)(transId / 0x100);
                tcp[1] = (byte)(transId % 0x100);
                tcp[2] = tcp[3] = 0x00;

                // tcp[4],tcp[5],最后再赋值

                Array.Copy(buffer, 0, tcp, 6, tcp.Length - 6);

                int len = buffer.Length - 2; // 抛出crc
                tcp[4] = (byte)(len / 0x100);
                tcp[5] = (byte)(len % 0x100);
                return tcp;
            }
        }


        public override bool ProcessReceive(byte[] buffer, int offset, int count)
        {
            // The decoded text is used only for the login check and stored in Tag; forwarding uses
            // the raw bytes.
            string recData = Encoding.UTF8.GetString(buffer, offset, count);

            AsyncSocketUserToken userToken = this.m_asyncSocketUserToken;
            string ip = userToken.ConnectSocket.RemoteEndPoint.ToString();
            userToken.Tag = recData;
            var isModbusMaster = this.IsModbusMaster(ip);
            // The loopback master skips login. Any other peer with Flag 1 has this chunk treated
            // as its login: it gets Flag 3 on success, or Flag 2 and a false return on failure.
            if (!isModbusMaster && userToken.Flag == 1)
            {
                if (SvrInfo.ValidateLoginData(recData))
                {
                    userToken.Flag = 3;
                    return true;
                }
                else
                {
                    userToken.Flag = 2;
                    return false;
                }
            }
            else
            {
                // Any later data, from the master or a device, sets Flag 4.
                userToken.Flag = 4;
                // 只转换和转发本次收到的 count 个字节
                byte[] data = new byte[count];
                Array.Copy(buffer, offset, data, 0, count);
                buffer = data;
                Console.WriteLine(MyTools.ByteToHexStr(buffer, " "));
                if (isModbusMaster)
                {
                    var transId = -1;
                    if (ModbusTcpRtuChange)
                    {
                        transId = GetModbusTcpTransId(buffer);
                        buffer = ModbusTcpToRtu(buffer);
                    }
                 
                    // Each receiver stores the transaction id in Tag2 so its reply can be wrapped
                    // back later; an id of -1 is stored as null.
                    foreach (AsyncSocketUserToken socketUserToken in this.m_asyncSocketServer.AsyncSocketUserTokenList.CopyList())
                    {
                        if (!IsModbusMaster(socketUserToken.ConnectSocket.RemoteEndPoint.ToString()))
                        {
                            Console.WriteLine("<<" + MyTools.ByteToHexStr(buffer, " "));
                            socketUserToken.Tag2 = transId < 0 ? null : (object)transId;
                            socketUserToken.AsyncSocketInvokeElement.DoSendBuffer(buffer, 0, buffer.Length);
                        }
                    }
                }
                else
                {
                    // A reply is wrapped in a TCP header only when a transaction id was recorded
                    // for this device; otherwise the raw bytes go to the master.
                    if (ModbusTcpRtuChange && userToken.Tag2 != null)
                    {
                        buffer = ModbusRtuToTcp(buffer, (int)userToken.Tag2);
                    }
                    Console.WriteLine(">>" + MyTools.ByteToHexStr(buffer, " "));
                    m_asyncSocketServer.SendMessageByIP(MODBUS_MASTER_IP, buffer);
                }
                return true;
            }
        }


    }
}

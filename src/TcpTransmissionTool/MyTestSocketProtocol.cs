/*
 * Echo protocol: each received chunk is logged with the sender's endpoint and its UTF-8 text.
 * After the same login step the Modbus bridge uses, the chunk is sent straight back on the same
 * connection.
 */
using Newtonsoft.Json;
using SocketServer;
using System;
using System.Text;

namespace TcpTransmissionTool
{
    public class MyTestSocketProtocol : BaseSocketProtocol
    {
        private ServerInfo SvrInfo;
        public MyTestSocketProtocol(AsyncSocketServer asyncSocketServer, AsyncSocketUserToken asyncSocketUserToken, ServerInfo serverInfo) : base(asyncSocketServer, asyncSocketUserToken)
        {
            m_socketFlag = "";
            SvrInfo = serverInfo;
        }
        public override bool ProcessReceive(byte[] buffer, int offset, int count)
        {
            string recData = Encoding.UTF8.GetString(buffer, offset, count);

            AsyncSocketUserToken userToken = this.m_asyncSocketUserToken;
            string ip = userToken.ConnectSocket.RemoteEndPoint.ToString();
            Console.WriteLine("{0}>{1}", ip, recData);

            userToken.Tag = recData;
            // While Flag is 1 the chunk is treated as a login: acceptance sets Flag 3 and
            // rejection sets Flag 2 and returns false; login chunks are not echoed.
            if (userToken.Flag == 1)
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
                userToken.Flag = 4;

                userToken.AsyncSocketInvokeElement.DoSendBuffer(buffer, 0, count);

                return true;
            }
        }


    }
}

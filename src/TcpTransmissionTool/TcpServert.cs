/*
 * Owns the socket server lifecycle. start builds a server on SvrInfo's address, attaches the state
 * callback, installs a factory that gives each connection a ModbusRtuSocketProtocol, then listens;
 * any exception leaves Started false. AsyncSocketSvr is static, so all instances share one server
 * and a later start replaces it.
 */
using SocketServer;
using System;
using System.Collections.Generic;

namespace TcpTransmissionTool
{
    class TcpServert
    {
        public static IAsyncSocketServer AsyncSocketSvr;
        public ServerInfo SvrInfo { get; set; }
        public Action<Dictionary<string, object>> SocketStateNotify { get; set; }
        public TcpServert(ServerInfo serverInfo)
        {
            SvrInfo = serverInfo;
        }
        public bool Started { get; set; } = false;
        public bool start()
        {
            try
            {
                AsyncSocketSvr = new AsyncSocketServer();
                AsyncSocketSvr.Init(200, SvrInfo.Ip, SvrInfo.Port, 60000);

                // The delegate held at this moment is what gets passed, so SocketStateNotify must
                // be assigned before start.
                AsyncSocketSvr.SocketStateChange(SocketStateNotify);

                // 必须在监听（start())之前生成AsyncSocketInvokeElement，否则收不到消息

                AsyncSocketSvr.BuildingProtocol(delegate (AsyncSocketServer asyncSocketServer, AsyncSocketUserToken userToken)
                {
                    // Each connection gets its own protocol instance, and all instances share this
                    // SvrInfo object.
                    userToken.AsyncSocketInvokeElement = new ModbusRtuSocketProtocol(asyncSocketServer, userToken , SvrInfo);
              });
                AsyncSocketSvr.Start();
                Started = true;
            }
            catch (Exception)
            {
                Started = false;
            }
            return Started;
        }
        public void Stop()
        {
            // Does nothing to the server if start was never called; Started is reset either way.
            AsyncSocketSvr?.Stop();
            Started = false;
        }

    }
}

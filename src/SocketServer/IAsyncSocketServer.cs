using System;
using System.Collections.Generic;

namespace SocketServer
{
    public interface IAsyncSocketServer
    {
        void Init(int maxConnections, string ip, int port, int timeoutMs);

        /// <summary>
        /// 设置状态通知回调: { "Ip": 远端地址:端口, "State": (int)SocketState, "Data": 最后收到的数据 }
        /// </summary>
        void SocketStateChange(Action<Dictionary<string, object>> stateChange);

        /// <summary>
        /// 设置每个新连接的协议生成方法
        /// </summary>
        void BuildingProtocol(Action<AsyncSocketServer, AsyncSocketUserToken> buildingProtocol);

        void Start();

        /// <summary>
        /// 关闭监听和所有连接
        /// </summary>
        void Stop();
    }
}

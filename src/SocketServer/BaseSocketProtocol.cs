/*
 * Base class for a per-connection protocol. The server calls ProcessReceive once per read, and
 * DoSendBuffer sends through the server under the token lock. By default every read is accepted
 * and the connection stays open.
 */
namespace SocketServer
{
    /// <summary>
    /// 一个连接的协议: 处理收到的数据, 并在这个连接上发送
    /// </summary>
    public class BaseSocketProtocol
    {
        protected AsyncSocketServer m_asyncSocketServer;

        protected AsyncSocketUserToken m_asyncSocketUserToken;

        protected string m_socketFlag;

        public BaseSocketProtocol(AsyncSocketServer asyncSocketServer, AsyncSocketUserToken asyncSocketUserToken)
        {
            m_asyncSocketServer = asyncSocketServer;
            m_asyncSocketUserToken = asyncSocketUserToken;
        }

        /// <summary>
        /// buffer 只含本次收到的数据; 返回 false 时关闭连接
        /// </summary>
        public virtual bool ProcessReceive(byte[] buffer, int offset, int count)
        {
            return true;
        }

        public void DoSendBuffer(byte[] buffer, int offset, int count)
        {
            // On a closed connection the send is dropped, and a socket error closes the connection
            // instead of throwing to the caller.
            m_asyncSocketServer.SendBuffer(m_asyncSocketUserToken, buffer, offset, count);
        }
    }
}

/*
 * Holds the per-connection state shared by the server's accept, receive, send and notify paths,
 * and a locked list of the connections currently open. The server locks the token itself for
 * sending and closing, while the list locks its own inner list for membership.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace SocketServer
{
    public class AsyncSocketUserToken
    {
        public Socket ConnectSocket { get; set; }

        /// <summary>
        /// 1: 等待登录; 2: 登录失败; 3: 本条消息登录成功; 4: 收发数据
        /// </summary>
        public int Flag { get; set; }

        public object Tag { get; set; }

        public object Tag2 { get; set; }

        public BaseSocketProtocol AsyncSocketInvokeElement { get; set; }

        // 关闭后 ConnectSocket 不能再读远端地址, 所以连接时记下
        internal IPEndPoint Remote;

        /// <summary>
        /// Set once, under the token lock, by CloseClientSocket. Sends and notifications check it
        /// under the same lock.
        /// </summary>
        internal bool Closed;
    }

    /// <summary>
    /// 当前打开的连接
    /// </summary>
    public class AsyncSocketUserTokenList
    {
        /// <summary>
        /// Accessed only inside lock(list), because the accept thread adds and several threads
        /// remove.
        /// </summary>
        private readonly List<AsyncSocketUserToken> list = new List<AsyncSocketUserToken>();

        internal int Count
        {
            get { lock (list) return list.Count; }
        }

        internal void Add(AsyncSocketUserToken token)
        {
            lock (list) list.Add(token);
        }

        internal void Remove(AsyncSocketUserToken token)
        {
            lock (list) list.Remove(token);
        }

        /// <summary>
        /// Returns a snapshot array, so callers may close connections, which removes them from the
        /// list, while iterating.
        /// </summary>
        public AsyncSocketUserToken[] CopyList()
        {
            lock (list) return list.ToArray();
        }
    }
}

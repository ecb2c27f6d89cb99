/*
 * A blocking TCP server. One thread accepts connections and one thread per connection reads it and
 * hands each read to the protocol object that the BuildingProtocol callback attaches to the token.
 * State changes are queued and passed to the SocketStateChange callback by a single notify thread,
 * so callbacks run one at a time in queue order. Call Init, then the two callback setters, then
 * Start. Each token is locked while sending, closing or queuing a notification, so Disconnect is
 * queued once and nothing for that connection follows it.
 */
using Highway.AsyncSocketSvr;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SocketServer
{
    /// <summary>
    /// TCP 服务器: 每个连接一个接收线程; 状态通知按发生的顺序由一个线程逐条送出
    /// </summary>
    public class AsyncSocketServer : IAsyncSocketServer
    {
        /// <summary>
        /// This is the size of one receive read. A message longer than this reaches ProcessReceive
        /// over several calls, and TCP may split or merge messages anyway.
        /// </summary>
        private const int BufferSize = 4096;

        private int m_maxConnections;

        private IPEndPoint m_endPoint;

        private int m_timeoutMs;

        private Socket m_listenSocket;

        private Action<Dictionary<string, object>> m_stateChange;

        private Action<AsyncSocketServer, AsyncSocketUserToken> m_buildingProtocol;

        /// <summary>
        /// The accept, receive, send and close paths add to this queue and NotifyLoop is its only
        /// consumer. CompleteAdding is never called, so the consumer waits for as long as the
        /// background thread lives.
        /// </summary>
        private readonly BlockingCollection<Dictionary<string, object>> m_notifications = new BlockingCollection<Dictionary<string, object>>();

        public AsyncSocketUserTokenList AsyncSocketUserTokenList { get; } = new AsyncSocketUserTokenList();

        public void Init(int maxConnections, string ip, int port, int timeoutMs)
        {
            m_maxConnections = maxConnections;
            // IPAddress.Parse throws FormatException for a bad ip string, so the error comes here
            // and not in Start.
            m_endPoint = new IPEndPoint(IPAddress.Parse(ip), port);
            m_timeoutMs = timeoutMs;
        }

        public void SocketStateChange(Action<Dictionary<string, object>> stateChange)
        {
            m_stateChange = stateChange;
        }

        public void BuildingProtocol(Action<AsyncSocketServer, AsyncSocketUserToken> buildingProtocol)
        {
            m_buildingProtocol = buildingProtocol;
        }

        /// <summary>
        /// 端口被占用等错误在此抛出
        /// </summary>
        public void Start()
        {
            m_listenSocket = new Socket(m_endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            m_listenSocket.Bind(m_endPoint);
            // maxConnections is also passed as the listen backlog. The actual cap on open
            // connections is applied in AcceptLoop.
            m_listenSocket.Listen(m_maxConnections);
            StartThread(AcceptLoop);
            StartThread(NotifyLoop);
        }

        public void Stop()
        {
            // Closing the listening socket makes the blocked Accept throw, which ends AcceptLoop.
            // NotifyLoop keeps running, so the Disconnect notifications queued below are still
            // delivered.
            m_listenSocket?.Close();
            // CopyList takes a snapshot because CloseClientSocket removes tokens from the list
            // during this loop.
            foreach (AsyncSocketUserToken token in AsyncSocketUserTokenList.CopyList())
            {
                CloseClientSocket(token);
            }
        }

        public void SendMessageByIP(string ip, byte[] buffer)
        {
            foreach (AsyncSocketUserToken token in AsyncSocketUserTokenList.CopyList())
            {
                // Only the address is compared, not the port, so every connection from that IP
                // gets the buffer.
                if (token.Remote.Address.ToString() == ip)
                {
                    SendBuffer(token, buffer, 0, buffer.Length);
                }
            }
        }

        internal void SendBuffer(AsyncSocketUserToken token, byte[] buffer, int offset, int count)
        {
            // Locking the token orders this send against CloseClientSocket and against other sends
            // to the same connection. A closed socket is therefore never written to, and two
            // buffers never interleave.
            lock (token)
            {
                if (token.Closed)
                {
                    return;
                }
                try
                {
                    token.ConnectSocket.Send(buffer, offset, count, SocketFlags.None);
                    Notify(token, SocketState.SendData);
                }
                catch (SocketException)
                {
                    // CloseClientSocket takes the same token lock again. Monitor locks are
                    // reentrant, so this does not deadlock.
                    CloseClientSocket(token);
                }
            }
        }

        private static void StartThread(ThreadStart start)
        {
            new Thread(start) { IsBackground = true }.Start();
        }

        private void AcceptLoop()
        {
            while (true)
            {
                Socket socket;
                try
                {
                    socket = m_listenSocket.Accept();
                }
                catch (Exception)
                {
                    // Stop 关闭了监听
                    return;
                }
                // The limit is checked after the accept, so a client over the limit connects, is
                // closed at once and produces no notification.
                if (AsyncSocketUserTokenList.Count >= m_maxConnections)
                {
                    socket.Close();
                    continue;
                }
                // If a client sends nothing for timeoutMs, Receive throws and ReceiveLoop closes
                // the connection. A value of 0 means no timeout.
                socket.ReceiveTimeout = m_timeoutMs;
                AsyncSocketUserToken token = new AsyncSocketUserToken { ConnectSocket = socket, Flag = 1, Remote = (IPEndPoint)socket.RemoteEndPoint };
                // The callback must set token.AsyncSocketInvokeElement. If it does not,
                // ReceiveLoop's first ProcessReceive call throws NullReferenceException, which is
                // caught, and the connection is closed.
                m_buildingProtocol(this, token);
                // 先通知 Connected, 再加入列表, 之后才会有发往这个连接的数据
                Notify(token, SocketState.Connected);
                AsyncSocketUserTokenList.Add(token);
                StartThread(() => ReceiveLoop(token));
            }
        }

        private void ReceiveLoop(AsyncSocketUserToken token)
        {
            byte[] buffer = new byte[BufferSize];
            try
            {
                int count;
                // Receive returns 0 when the peer shuts down normally, which ends the loop.
                while ((count = token.ConnectSocket.Receive(buffer)) > 0)
                {
                    // The copy gives the protocol an array holding only this read, because buffer
                    // is reused on the next pass.
                    byte[] data = new byte[count];
                    Array.Copy(buffer, data, count);
                    if (!token.AsyncSocketInvokeElement.ProcessReceive(data, 0, count))
                    {
                        break;
                    }
                    // The protocol sets Flag to 3 inside ProcessReceive when a message completes
                    // login, so that message is reported as Login instead of ReceiveData.
                    Notify(token, token.Flag == 3 ? SocketState.Login : SocketState.ReceiveData);
                }
            }
            catch (Exception)
            {
                // 对端出错或超时未收到数据
            }
            // This is reached on peer close, on a false return from ProcessReceive, on a timeout,
            // or on any receive error. The Closed check in CloseClientSocket makes a later close
            // from Stop or from a failed send do nothing.
            CloseClientSocket(token);
        }

        private void CloseClientSocket(AsyncSocketUserToken token)
        {
            lock (token)
            {
                if (token.Closed)
                {
                    return;
                }
                token.Closed = true;
                AsyncSocketUserTokenList.Remove(token);
                try
                {
                    // Shutdown can throw on a connection that is already broken. The exception is
                    // ignored so that Close and the Disconnect notification still happen.
                    token.ConnectSocket.Shutdown(SocketShutdown.Both);
                }
                catch (SocketException)
                {
                }
                token.ConnectSocket.Close();
                Notify(token, SocketState.Disconnect);
            }
        }

        // Disconnect 是一个连接的最后一条通知
        private void Notify(AsyncSocketUserToken token, SocketState state)
        {
            lock (token)
            {
                // Once Closed is set, only Disconnect gets through, so a late ReceiveData or
                // SendData from another thread cannot follow it.
                if (state == SocketState.Disconnect || !token.Closed)
                {
                    m_notifications.Add(new Dictionary<string, object>
                    {
                        { "Ip", token.Remote.ToString() },
                        { "State", (int)state },
                        { "Data", token.Tag }
                    });
                }
            }
        }

        private void NotifyLoop()
        {
            foreach (Dictionary<string, object> data in m_notifications.GetConsumingEnumerable())
            {
                try
                {
                    // An exception from the callback is written to the console and the loop goes
                    // on, so later notifications still arrive. With no callback set, notifications
                    // are discarded.
                    m_stateChange?.Invoke(data);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
        }
    }
}

namespace Highway.AsyncSocketSvr
{
    /// <summary>
    /// 连接状态, 通知中以 (int) 传出
    /// </summary>
    public enum SocketState
    {
        Disconnect,
        Connected,
        Login,
        ReceiveData,
        SendData
    }
}

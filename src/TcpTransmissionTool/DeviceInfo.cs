/*
 * Tracks one TCP device: its address, id, name, state, last received data and the time of that
 * data. The time is kept as "yyyy-MM-dd HH:mm:ss" text, refreshed by UpdateLastDataTime and parsed
 * back by IsCommunicationTimeout.
 */
using System;

namespace TcpTransmissionTool
{
    class DeviceInfo
    {
        /// <summary>
        /// IP地址
        /// </summary>
        public string Ip { get; set; } 
        /// <summary>
        /// ID编码
        /// </summary>
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>
        /// 装置状态
        /// </summary>
        public int State { get; set; }

        /// <summary>
        /// 最后接收到的数据
        /// </summary>
        public string Data { get; set; }

        /// <summary>
        /// 最后一次的数据时间
        /// </summary>
        public string LastDataTime { get; set; } = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        public string UpdateLastDataTime()
        {
            LastDataTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            return LastDataTime;
        }

        /// <summary>
        /// Id becomes whatever follows the first loginKey.Length characters of Data. For example,
        /// Data "LOGIN123" with key "LOGIN" gives "123". Data shorter than the key makes Substring
        /// throw.
        /// </summary>
        public string UpdateIdByLoginData(string loginKey)
        {
            if(Data!=null && loginKey != null)
            {
                Id = Data.Substring(loginKey.Length);
            }
            return Id;
        }
        /// <summary>
        /// 判断是否超时
        /// </summary>
        public bool IsCommunicationTimeout(double timeout)
        {
            DateTime dt = DateTime.Now;
            var lastTime = DateTime.Parse(LastDataTime);
            return (dt - lastTime).TotalSeconds > timeout;
        }
    }
}

/*
 * Holds the listen address, port, credentials and offline timeout with defaults, and checks logins
 * by prefix. With the defaults, "RTU&123456&42" passes because it begins with "RTU&123456&";
 * whatever follows the head is not checked.
 */
using System;

namespace TcpTransmissionTool
{
    public class ServerInfo
    {
        public string Ip { get; set; } = "0.0.0.0";
        public int Port { get; set; } = 8010;
        public bool State { get; set; } = false;
        public string Username { get; set; } = "RTU";
        public string Password { get; set; } = "123456";
        public int DeviceOfflineTimeSec { get; set;  } = 60;
        public string LoginStringHead()
        {
            return Username + '&' + Password + '&';
        }
        public string LoginStringFormat
        {
            get
            {
                return LoginStringHead() + "[ID]";
            }
      
        }
        public bool ValidateLoginData(string data)
        {
            return data?.StartsWith(LoginStringHead()) == true;
        }
    }
}

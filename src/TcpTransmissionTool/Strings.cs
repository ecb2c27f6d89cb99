/*
 * Groups three shared string constants so callers refer to them by name instead of repeating the
 * literals.
 */
namespace TcpTransmissionTool
{
    class Strings
    {
        public const string HTML_UPDATE_DEVICEINFO_FUN = "UpdateDeviceInfo";
        public const string HTML_UPDATE_SERVERINFO_FUN = "UpdateServerInfo";
        public const string DB_SERVERINFO_KEY = "ServerInfo";
    }
}

/*
 * Runs the same web-page front end and TCP server as the simpler form, but restores the server
 * settings from SQLite and tracks the connected devices. Socket threads report each change through
 * SocketStateChange, which keeps an IP-to-id map and an id-to-device map under a lock on
 * Id2DeviceMap. It then moves to the UI thread to send the device as JSON to the JS function named
 * in htmlParamMap. The members marked MethodTips read their JS arguments through View.GetJsOneArg:
 * they save new settings and restart the server, send a snapshot of all devices, or register
 * callback names. A timer checks every device against serverInfo.DeviceOfflineTimeSec.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using MyTool;
using MySqlite;
using MB;
using System.Timers;
using Highway.AsyncSocketSvr;

namespace TcpTransmissionTool
{
    public partial class Form2 : Form
    {
        public Form2()
        {
            InitializeComponent();
        }

        private static log4net.ILog log = log4net.LogManager.GetLogger("Test");

        private TcpServert tcpServert;

        private MyWebView View = null;

        /// <summary>
        /// Holds the current device for each id and is also the lock object shared by
        /// SocketStateChange, GetDevicesInfo and the timer tick.
        /// </summary>
        private Dictionary<string, DeviceInfo> Id2DeviceMap = new Dictionary<string, DeviceInfo>();


        /// <summary>
        /// Gives the id each remote IP's device is stored under: the IP itself after Connected, and
        /// the id derived from the login data after Login.
        /// </summary>
        private Dictionary<string, string> Ip2IdMap = new Dictionary<string, string>();

        private Dictionary<string, string> Id2NameMap = new Dictionary<string, string>();

        private ServerInfo serverInfo = new ServerInfo();

        DbHelper db = new DbHelper(SqliteConfig.DB_NAME);

        /// <summary>
        /// JS callback names keyed by the Strings.HTML_UPDATE_* constants; it is created in
        /// InitData, so it exists before the page can register names.
        /// </summary>
        private Dictionary<string, string> htmlParamMap;

        private Dictionary<string, string> configKeyValues = null;

        public const string TITLE = "CALLANIX-透明传输服务器";

        /// <summary>
        /// InitData must restore serverInfo before StartTcpServer reads it, and InitVeiw must run
        /// first because ServerInfoUpdate calls View without checking it.
        /// </summary>
        private void Form2_Load(object sender, EventArgs e)
        {
            InitData();

            InitVeiw();

            StartTcpServer();

            DeviceTimeoutTimer.Start();

            test();
        }

        private void test()
        {

        }

        private void InitVeiw()
        {
            View = new MyWebView("\\html\\index.html", this);

            View.OnTitleChange += titleChange;
        }

        private void titleChange(object sender, TitleChangeEventArgs e)
        {
            Text = e.Title;
        }

        private void InitData()
        {
            htmlParamMap = new Dictionary<string, string>();

            InitDatabase();
        }

        private void InitDatabase()
        {
            if (!MyFile.IsExist(SqliteConfig.DB_NAME))
            {
                db.CreateDatabase();
            }

            db.CreateTable(typeof(SqliteKeyValues));

            configKeyValues = SqliteKeyValues.Query(db);

            // A missing key gives an empty string, which Json.NET deserializes to null, so the
            // default ServerInfo from the field initializer is kept.
            ServerInfo info = JsonConvert.DeserializeObject<ServerInfo>(MyTools.GetDictionaryValue(configKeyValues, Strings.DB_SERVERINFO_KEY, string.Empty));

            if (info != null)
            {
                serverInfo = info;
            }
        }

        private void StartTcpServer()
        {
            // A new server object is built on each call; SetServerInfo calls this again after
            // stopping the old one.
            tcpServert = new TcpServert(serverInfo);

            tcpServert.SocketStateNotify = SocketStateChange;
            serverInfo.State = tcpServert.start();


            ServerInfoUpdate();
            log.Info(string.Format("Tcp server at {0}:{1}启动完成.", serverInfo.Ip,serverInfo.Port));
        }

        private void ServerInfoUpdate()
        {
            // Refreshes State from the running server before sending, so each push reflects the
            // server's current status.
            serverInfo.State = tcpServert.Started;
            // Uses an empty name when the page has not registered one.
            string funName = MyTools.GetDictionaryValue(htmlParamMap, Strings.HTML_UPDATE_SERVERINFO_FUN, string.Empty);

            View.CallJsFunc(funName, JsonConvert.SerializeObject(serverInfo));
        }

        /// <summary>
        /// With clearHistory false only device[0] is sent as a single JSON object; with true the
        /// whole array is sent, so three devices give a JSON array of three and none gives [].
        /// </summary>
        private void DeviceInfoUpdate(bool clearHistory, params DeviceInfo[] device)
        {
            string funName = MyTools.GetDictionaryValue(htmlParamMap, Strings.HTML_UPDATE_DEVICEINFO_FUN, string.Empty);

            if(device.Length > 0)
            {
                if(device[0].IsCommunicationTimeout(3000))
                {

                }
            }

            if(!clearHistory)
            {
                View.CallJsFunc(funName, JsonConvert.SerializeObject(device[0]));
            }
            else
                View.CallJsFunc(funName, JsonConvert.SerializeObject(device));
           
        }
        private string GetDeviceName(string id)
        {
            return MyTools.GetDictionaryValue(Id2NameMap, id);
        }

        public void SocketStateChange(Dictionary<string, object> data)
        {
            try
            {
                DeviceInfo device = null;

                // The round trip through JSON turns the socket layer's dictionary into a
                // DeviceInfo by matching key names to properties.
                DeviceInfo info = JsonConvert.DeserializeObject<DeviceInfo>(JsonConvert.SerializeObject(data));

                // Socket threads change the maps while the UI thread reads them, so both take
                // this lock.
                lock (Id2DeviceMap)
                {
                    switch ((SocketState)info.State)
                    {
                        // The device is removed from both maps, but the removed object is kept in
                        // device so its disconnect state is still sent to the page.
                        case SocketState.Disconnect:
                            info.Id = MyTools.GetDictionaryValue(Ip2IdMap, info.Ip);
                            Ip2IdMap.Remove(info.Ip);
                            device = Id2DeviceMap[info.Id];
                            device.State = info.State;
                            Id2DeviceMap.Remove(info.Id);
                            break;

                        case SocketState.Connected:
                            // Until login the id is the IP, so Ip2IdMap maps the IP to itself.
                            info.Id = info.Ip;
                            MyTools.AddDictonaryValue(Ip2IdMap, info.Ip, info.Id, true);
                            MyTools.AddDictonaryValue(Id2DeviceMap, info.Id, info, true);
                            break;

                        case SocketState.Login:
                            Id2DeviceMap.Remove(Ip2IdMap[info.Ip]);
                            info.Id = info.UpdateIdByLoginData(serverInfo.LoginStringHead());
                            info.Name = GetDeviceName(info.Id);
                            MyTools.AddDictonaryValue(Ip2IdMap, info.Ip, info.Id, true);
                            MyTools.AddDictonaryValue(Id2DeviceMap, info.Id, info, true);
                            break;

                        case SocketState.ReceiveData:
                        case SocketState.SendData:
                            // Data events only change the State of the device already stored for
                            // that IP.
                            info.Id = MyTools.GetDictionaryValue(Ip2IdMap, info.Ip);
                            Id2DeviceMap[info.Id].State = info.State;
                            break;
                    }

                    // Every case except Disconnect reads the device back from the map under its
                    // current id.
                    if (device == null)
                    {
                        device = Id2DeviceMap[info.Id];
                    }

                    // Each event refreshes LastDataTime, which the timer tick checks for timeouts.
                    device.LastDataTime = device.UpdateLastDataTime();
                }


                // 这里切换线程开始
                Invoke(new Action(() =>
                {
                    // Invoke blocks the socket thread until the UI thread has sent the update;
                    // device is used after the lock has been released.
                    DeviceInfoUpdate(false, device);
                }));
            }
            catch (Exception)
            {
                throw;
            }
        }

        [MethodTips("(); 获得版权信息")]
        public long Copyright(IntPtr es, IntPtr param)
        {
            View.CallJsFunc("alert", "Northwind 版权所有");
            return 0;
        }

        [MethodTips("(serverInfo:jsonStr); 设置服务器参数")]
        public long SetServerInfo(IntPtr jsExecState, IntPtr param)
        {
            // An empty or missing argument leaves the settings and the running server unchanged.
            string jsonStr = View.GetJsOneArg<string>(jsExecState, 0, string.Empty);

            if (!string.IsNullOrEmpty(jsonStr))
            {
                ServerInfo info = JsonConvert.DeserializeObject<ServerInfo>(jsonStr);

                serverInfo = info;

                // Saved under the same key that InitDatabase reads, so the new settings are used
                // on the next launch.
                SqliteKeyValues.Save(db, Strings.DB_SERVERINFO_KEY, JsonConvert.SerializeObject(info));//保存配置

                // The server is restarted with the new settings; StartTcpServer pushes its state.
                tcpServert.Stop();
                StartTcpServer();
            }

            return 0;
        }

        [MethodTips("(); 获得当前所有设备信息")]
        public long GetDevicesInfo(IntPtr jsExecState, IntPtr param)
        {
            DeviceInfo[] devices;
            lock (Id2DeviceMap)
            {
                // Copies the devices under the lock so that serializing them and calling JS happen
                // outside it.
                devices = Id2DeviceMap.Values.ToArray();
            }
            DeviceInfoUpdate(true, devices);


            return 0;
        }

        [MethodTips("(fun:string); 设置更新服务器数据调用的js方法")]
        public long SetServerInfoUpdateFun(IntPtr es, IntPtr param)
        {

            // Stores the name and then pushes the current server info right away, so the page gets
            // its first state.
            MyTools.AddDictonaryValue(htmlParamMap, Strings.HTML_UPDATE_SERVERINFO_FUN, View.GetJsOneArg<string>(es, 0, string.Empty), true);
            ServerInfoUpdate();
            return 0;
        }

        [MethodTips("(fun:string); 设置更新设备数据调用的js方法")]
        public long SetDeviceInfoUpdateFun(IntPtr es, IntPtr param)
        {
            // Nothing is pushed here; device data goes out on the next socket event or call to
            // GetDevicesInfo.
            MyTools.AddDictonaryValue(htmlParamMap, Strings.HTML_UPDATE_DEVICEINFO_FUN, View.GetJsOneArg<string>(es, 0, string.Empty), true);

            return 0;
        }

        /// <summary>
        /// Runs on the UI thread every 10 seconds (Interval 10000) and takes the lock because
        /// socket threads change the map; it only logs timed-out devices and does not remove them.
        /// </summary>
        private void DeviceTimeoutTimer_Tick(object sender, EventArgs e)
        {
            lock (Id2DeviceMap)
            {
                foreach(var v in Id2DeviceMap.Values)
                {
                    if(v.IsCommunicationTimeout(serverInfo.DeviceOfflineTimeSec))
                    {
                        Console.WriteLine(v.Ip + "连接超时!");
                    }
                }
            }
        }
    }
}

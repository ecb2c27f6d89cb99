/*
 * Hosts a Miniblink browser that fills the form, loads html/index.html into it and starts a TCP
 * server whose settings are pushed to the page as JSON. On load the three steps run in order:
 * InitData creates the SQLite database and the key-value table if needed and reads the stored
 * values, InitView creates the browser and binds the named .NET functions that page script can
 * call, and StartTcpServer starts the server and records the result in serverInfo. The page tells
 * the form which JS functions to call back, and until it does, no server data is pushed.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Newtonsoft.Json;
using MyTool;
using MySqlite;
using QQ2564874169.Miniblink;

namespace TcpTransmissionTool
{ 
    public partial class Form1 : Form
    {
        private static log4net.ILog log = log4net.LogManager.GetLogger("Test");
        private TcpServert tcpServert;
        private MiniblinkBrowser View = null;
        private ServerInfo serverInfo = new ServerInfo();
        /// <summary>
        /// Opens the file named by SqliteConfig.DB_NAME; InitDatabase creates that file on first
        /// run.
        /// </summary>
        DbHelper db = new DbHelper(SqliteConfig.DB_NAME);

        private Dictionary<string, string> configKeyValues = null;

        /// <summary>
        /// Names of page JS functions to call back; null means the page has not registered one, and
        /// ServerInfoUpdate then sends nothing.
        /// </summary>
        private string serverInfoUpdateFun = null;
        private string deviceStateUpdateFun = null;

        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// InitView must come before StartTcpServer because ServerInfoUpdate calls into View once a
        /// callback name is set.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            InitData();

            InitView();

            StartTcpServer();
        }

        /// <summary>
        /// This overload ignores its arguments, sets the callback name to the fixed
        /// "serverInfoUpdate" and returns 0.
        /// </summary>
        private long SetServerInfoUpdateFun(IntPtr es, IntPtr param)
        {
            serverInfoUpdateFun = "serverInfoUpdate";
            return 0;
        }

        private void InitData()
        {
            InitDatabase();
        }

        /// <summary>
        /// The table is ensured on every start, and the database file is created only when it is
        /// missing.
        /// </summary>
        private void InitDatabase()
        {
            if (!MyFile.IsExist(SqliteConfig.DB_NAME))
            {
                db.CreateDatabase();
            }

            db.CreateTable(typeof(SqliteKeyValues));

            configKeyValues = SqliteKeyValues.Query(db);
        }

        private void InitView()
        {
            this.Controls.Add(View = new MiniblinkBrowser()
            {
                Dock = DockStyle.Fill
            });

            View.RegisterJsFunc(this);

            View.BindNetFunc(new NetFunc("help", Help), false);
            View.BindNetFunc(new NetFunc("changeTitle", ChangeTitle), false);
            View.BindNetFunc(new NetFunc("setServerInfoUpdateFun", SetServerInfoUpdateFun), false);
            View.BindNetFunc(new NetFunc("setDeviceUpdateFun", SetDeviceUpdateFun), false);

            View.LoadUri("html/index.html");
        }

        /// <summary>
        /// 获取js方法的参数
        /// </summary>
        private string GetJsFunArg(NetFuncContext context, int index)
        {
            // Returns null for a null context, a negative index or an index past the end; for
            // example, index 0 with no parameters gives null.
            if (context == null || index < 0 || context.Paramters.Length <= index) return null;

            return context.Paramters[index].ToString();
        }

        private object SetDeviceUpdateFun(NetFuncContext context)
        {
            deviceStateUpdateFun = GetJsFunArg(context, 0);

            return null;
        }

        private object ChangeTitle(NetFuncContext context)
        {
            Text = GetJsFunArg(context, 0);
            return null;
        }

        /// <summary>
        /// Stores the name and answers the same call with the current server info, so the page gets
        /// the state as soon as it registers.
        /// </summary>
        private object SetServerInfoUpdateFun(NetFuncContext context)
        {
            serverInfoUpdateFun = GetJsFunArg(context, 0);

            return ServerInfoUpdate();
        }

        private object ServerInfoUpdate()
        {
            if (serverInfoUpdateFun == null) return null;

            return View.CallJsFunc(serverInfoUpdateFun, JsonConvert.SerializeObject(serverInfo));
        }

        private void StartTcpServer()
        {
            tcpServert = new TcpServert(serverInfo);

            tcpServert.SocketStateNotify = SocketStateChange;
            // The value returned by start is kept as State, so the page sees whether the server
            // came up.
            serverInfo.State = tcpServert.start();


            ServerInfoUpdate();

            log.Info(string.Format("Tcp server at {0}:{1}启动完成.", serverInfo.Ip,serverInfo.Port));
        }

        public void SocketStateChange(Dictionary<string, object> data)
        {
            // Device changes are reported only after the page has set a device callback name.
            if (deviceStateUpdateFun == null) return;


            Invoke(new Action(()=> {
              
            }));
        }


        private object Help(NetFuncContext context)
        {
            return View.CallJsFunc("alert", "Northwind 版权所有");
        }
    }
}

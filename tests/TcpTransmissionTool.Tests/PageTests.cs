using System.IO;
using Xunit;

namespace TcpTransmissionTool.Tests
{
    public class PageTests
    {
        [Fact]
        public void SetServerInfoUpdateFunPushesTheServerAtOnce()
        {
            using (var host = new Form2Host(Form2Host.Local()))
            {
                // The argument is the callback name. Registering it pushes the server info to that
                // callback at once, without waiting for a change.
                host.Type("SetServerInfoUpdateFun showServer");
                Assert.True(host.WaitForOutput("showServer({\"Ip\":\"127.0.0.1\""));
            }
        }

        [Fact]
        public void GetDevicesInfoSendsTheListAndEventsSendOneDevice()
        {
            ServerInfo info = Form2Host.Local();
            using (var host = new Form2Host(info))
            using (var device = Form2Host.Connect("127.0.0.2", info.Port))
            {
                host.Type("SetDeviceInfoUpdateFun showDevice");
                // The connection alone, before any login, pushes a single device object.
                Assert.True(host.WaitForOutput("({\"Ip\":\"" + device.LocalEndPoint));
                host.Type("GetDevicesInfo");
                // GetDevicesInfo answers through the registered callback with an array "[{", while
                // events push a single object "{".
                Assert.True(host.WaitForOutput("showDevice([{\"Ip\":\"" + device.LocalEndPoint));
                device.Send(System.Text.Encoding.UTF8.GetBytes("RTU&123456&42"));
                Assert.True(host.WaitForOutput("showDevice({\"Ip\":\"" + device.LocalEndPoint + "\",\"Id\":\"42\""));
            }
        }

        [Fact]
        public void CopyrightAndHelpAlertAndHelpAnswersItsCallback()
        {
            using (var host = new Form2Host(Form2Host.Local()))
            {
                host.Type("Copyright");
                host.Type("Help");
                // Help without an argument shows an alert, and with an argument it answers through
                // that callback.
                host.Type("Help showHelp");
                Assert.True(host.WaitForOutput("showHelp({"));
                Assert.Contains("alert(Northwind 版权所有)", host.Output);
                string[] functions = { "Copyright", "SetServerInfo", "GetDevicesInfo", "SetServerInfoUpdateFun", "SetDeviceInfoUpdateFun", "Help", "ChangeURL" };
                foreach (string name in functions)
                {
                    // Searching from the first "alert({" checks that the help alert lists every
                    // page function as a key whose value starts with "(".
                    Assert.Contains("\"" + name + "\":\"(", host.Output.Substring(host.Output.IndexOf("alert({")));
                }
            }
        }

        [Fact]
        public void ThePageTitleBecomesTheWindowTitle()
        {
            using (var host = new Form2Host(Form2Host.Local()))
            {
                // The first title comes from html/index.html. The stub reads its <title> on
                // LoadURL and raises OnTitleChange, and Form2 then sets Form.Text.
                Assert.True(Form2Host.WaitFor(() => host.Form.Text == "透明传输服务器"));
                string other = Path.Combine(host.Dir, "other.html");
                File.WriteAllText(other, "<html><head><title>Other</title></head></html>");
                // ChangeURL loads a file by its full path, and that file's title replaces the
                // window text.
                host.Type("ChangeURL " + other);
                Assert.True(Form2Host.WaitFor(() => host.Form.Text == "Other"));
            }
        }
    }
}

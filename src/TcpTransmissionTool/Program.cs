/*
 * Sets up log4net's basic console configuration, enables visual styles, then runs Form2 as the
 * main window until it closes.
 */
using System;
using System.Windows.Forms;

namespace TcpTransmissionTool
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            log4net.Config.BasicConfigurator.Configure();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form2());
        }
    }
}

/*
 * Runs the WinForms client as one instance per logon session. A named Local mutex is taken at
 * startup; a second launch sees it is already owned, shows a message and exits.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace Selvavio.PrintClient
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            bool created;
            using (var mutex = new Mutex(true, "Local\\RenraLixCSharp", out created))
            {
                if (!created)
                {
                    MessageBox.Show("蓝桥打印端已在运行，请先切换到现有窗口。", "蓝桥打印端");
                    return;
                }
                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new MainForm());
                }
                finally { mutex.ReleaseMutex(); }
            }
        }
    }
}

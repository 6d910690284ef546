using System;
using System.Windows.Forms;

namespace aqua.ProcessEngine.QTP
{
    static class Program
    {
        /// <summary>
        /// The agent's start: runs the main window, which checks the version and starts the workers.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}

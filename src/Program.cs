using System;
using System.Windows.Forms;
namespace ObdeZo
{
    public static class Program
    {
        /// <summary>
        /// Profile from the first command-line argument: 3 (the default) asks for the folder, 1
        /// moves the file into PathExe, any other leaves TMP.DDD.
        /// </summary>
        public static int Profilo = 3;

        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length > 0)
                Profilo = Convert.ToInt32(args[0]);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}

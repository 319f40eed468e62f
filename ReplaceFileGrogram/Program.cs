/*
 * Entry point that reads the update settings from four positional command-line arguments and runs
 * the update form with them.
 */
using System;
using System.Windows.Forms;

namespace ReplaceFileGrogram
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // The order is PID, list file name, program to restart, then language byte. Fewer than
            // four arguments, or non-numeric values, throw before any window appears.
            int ParentProcessId = Convert.ToInt32(args[0]);
            string ReplaceFile = args[1];
            string startProgramName = args[2];
            byte LanguageType = Convert.ToByte(args[3]);
            
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FrmMain(ParentProcessId, ReplaceFile, startProgramName, LanguageType));
        }
    }

}

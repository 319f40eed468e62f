/*
 * Shows a small borderless, topmost notice while a background thread does the update work. The
 * worker waits for the process with the given PID to end, copies the files named in a text list
 * over their targets, then starts a program and exits. The Shown handler stores the startup
 * directory before it starts the worker, so curPath is set before startWork reads it. The list
 * file and the program to restart are both looked up in that directory. A source file is deleted
 * only after its copy succeeds, and the restart is attempted even when the old process outlives
 * the wait.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace ReplaceFileGrogram
{
    public partial class FrmMain : Form
    {
        /// <summary>
        /// 父进程PID
        /// </summary>
        private int ParentProcessId;

        /// <summary>
        /// 要替换的文件
        /// </summary>
        private string ReplaceFile = "";

        /// <summary>
        /// 更新完成后要启动的程序
        /// </summary>
        private string startProgramName = "";

        /// <summary>
        /// 启动目录
        /// </summary>
        private string curPath = "";

        /// <summary>
        /// 语言类型。0简体，1其他
        /// </summary>
        private byte LanguageType;

        /// <summary>
        /// The values come straight from the command line through Program.Main, and nothing is
        /// checked here.
        /// </summary>
        public FrmMain(int ParentProcessId, string ReplaceFile, string startProgramName, byte LanguageType)
        {
            InitializeComponent();
            this.ParentProcessId = ParentProcessId;
            this.ReplaceFile = ReplaceFile;
            this.startProgramName = startProgramName;
            this.LanguageType = LanguageType;
        }

        /// <summary>
        /// Shown is raised after the form is first displayed, so the notice is on screen before the
        /// work begins. A background thread does not keep the process alive on its own.
        /// </summary>
        private void FrmMain_Shown(object sender, EventArgs e)
        {
            curPath = Application.StartupPath;

            Thread t = new Thread(startWork);
            t.IsBackground = true;
            t.Start();
        }

        private void startWork()
        {
            // Files are replaced only when KillProgramPid reports the PID gone or not positive.
            // Otherwise the list is skipped, but the restart below still runs.
            if (KillProgramPid(ParentProcessId))
            {
                if (File.Exists(curPath + "\\" + ReplaceFile))
                {
                    // The list is read with the system default code page, so paths with non-ASCII
                    // characters must be saved in that encoding to match.
                    string[] Files = File.ReadAllLines(curPath + "\\" + ReplaceFile, System.Text.Encoding.Default);
                    foreach (string _item in Files)
                    {
                        // Lines of three characters or fewer, including blank ones, are skipped.
                        // Only the first two comma-separated fields, source then destination, are
                        // used.
                        if (_item.Length > 3)
                        {
                            string[] file = _item.Split(',');
                            // Paths are used as written; relative ones resolve against the working
                            // directory, not curPath. A source whose copy fails is kept.
                            if (!BolCopyFile(file[0], file[1])) continue;

                            // This short pause separates the copy from the deletion of its source.
                            System.Threading.Thread.Sleep(100);
                            DeleteFile(file[0]);
                        }
                    }
                }
            }

            // StartApplication joins these into "@@@ 1234 ", where 1234 stands for this updater's
            // own PID.
            string[] startArguments = { "@@@", System.Diagnostics.Process.GetCurrentProcess().Id.ToString() };
            StartApplication(curPath + "\\" + startProgramName, startArguments);
            Application.Exit();
        }

        /// <summary>
        /// 启动应用程序
        /// </summary>
        /// <param name="appName">应用程序的全路径</param>
        /// <param name="Arguments">参数</param>
        private void StartApplication(string appName, string[] Arguments)
        {
            // A missing program is skipped without notice, and startWork still exits the updater
            // afterwards.
            if (File.Exists(appName))
            {
                string StartArguments = "";
                if (Arguments != null)
                {
                    foreach (string _arg in Arguments)
                    {
                        // Each argument gets a trailing space and no quoting, so an argument
                        // containing spaces arrives as several.
                        StartArguments += _arg + " ";
                    }
                }

                System.Diagnostics.Process p1 = new System.Diagnostics.Process();
                p1.StartInfo.FileName = appName;
                p1.StartInfo.Arguments = StartArguments;
                p1.Start();
            }
        }

        /// <summary>
        /// 根据PID杀进程
        /// </summary>
        private bool KillProgramPid(int Pid, int iCount = 10)
        {
            bool ret = false;

            // A PID of zero or less means there is nothing to wait for, and it counts as success.
            if (Pid > 0)
            {
                // Each pass rescans every process, tries to kill the match, then waits 300 ms.
                // With the default 10 passes, the wait tops out near 3 seconds.
                for (int j = iCount; j>0;j--)
                {
                    ret = false;
                    System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcesses();
                    foreach (System.Diagnostics.Process p in processes)
                    {
                        if (p.Id == Pid)
                        {
                            ret = true;
                            try
                            {
                                // Kill failures are ignored. The next pass checks whether the
                                // process is gone anyway.
                                p.Kill();
                            }
                            catch (Exception ex)
                            {
                            }
                            break;
                        }
                    }
                    foreach (System.Diagnostics.Process p in processes) p.Dispose();
                    // Success is declared only on a pass that no longer finds the PID, never on
                    // the kill call itself.
                    if (!ret)
                    {
                        ret = true;
                        j = -1;
                        break;
                    }
                    // Still running after this pass: false unless a later pass finds it gone.
                    ret = false;
                    System.Threading.Thread.Sleep(300);
                }
            }
            else
            {
                ret = true;
            }

            // The result is false when the PID is still listed after every pass.
            return ret;
        }

        /// <summary>
        /// 删除文件
        /// </summary>
        private bool DeleteFile(string strFile)
        {
            bool ret = false;
            if (File.Exists(strFile))
            {
                try
                {
                    // Errors are swallowed, so a locked source stays in place and the loop moves
                    // on.
                    File.Delete(strFile);
                }
                catch (Exception ex)
                {
                }
            }

            return ret;
        }

        /// <summary>
        /// 复制文件
        /// </summary>
        private bool BolCopyFile(string sourceFile, string DesFile)
        {
            bool ret = false;
            if (File.Exists(sourceFile))
            {
                try
                {
                    // Overwrite is on, so an existing destination is replaced. A missing target
                    // directory or a locked target throws and yields false.
                    File.Copy(sourceFile, DesFile, true);
                    ret = true;
                }
                catch (Exception ex)
                {

                }
            }
            return ret;
        }

        private void FrmMain_Load(object sender, EventArgs e)
        {
            // Any value other than 0 replaces the designer's default Chinese notice with English.
            if (LanguageType != 0)
            {
                lblTip.Text = "The system is being updated, please wait a moment...";
            }
        }

    }
}

using Updater.Loggin;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace updater.Files
{
    public class CmdProcessHelper
    {
        /// <summary>
        /// Copies sourcePath into targetPath with robocopy, then removes sourcePath. Returns false
        /// if either path is rejected or a command fails or throws.
        /// </summary>
        public static bool XMovePath(string sourcePath, string targetPath)
        {
            // 适用于Xcopy大小为mb级       robocopy可用于备份大文件   （备份简单小文件-使用Xcopy具有更强的复制性,如MB级别 |  对于备份较大文件-使用robocopy,如G级别）
            LogQueue.CurrentLogQueue.Enqueue(new LogMsg(@"XMovePath sourcePath：" + sourcePath + "  targetPath：" + targetPath, LogType.Debug));
            // Paths are put inside double quotes on a cmd line, so a quote or line break would end
            // the argument or start another command.
            if (IsUnsafePath(sourcePath) || IsUnsafePath(targetPath))
                return false;
            if (!Directory.Exists(targetPath))
            {
                Directory.CreateDirectory(targetPath);
            }
            // robocopy exits with 8 or more when a file could not be copied, so the source is
            // deleted only after a complete copy.
            bool copied = ExecCmd(@"robocopy """ + sourcePath + @""" """ + targetPath + @""" /s ", "cmd.exe", 7);
            if (!copied)
                return false;


            return ExecCmd(@"rd /s/q """ + sourcePath + @"""", "cmd.exe");
        }
        public static bool XDelPath(string targetPath)
        {
            if (IsUnsafePath(targetPath))
                return false;
            return ExecCmd(@"rd /s/q """ + targetPath + @"""", "cmd.exe");
        }

        private static bool IsUnsafePath(string path)
        {
            // A null path passes this check.
            return path != null && path.IndexOfAny(new[] { '"', '\r', '\n' }) >= 0;
        }

        /// <summary>
        /// 执行特定文件 通过cd切换文件夹执行exec 默认为当前目录 调用.\haha.exe
        /// </summary>
        /// <param name="commandStr">如果execFile为cmd.exe传递执行的cmd命令</param>
        /// <param name="execFile">启动的执行文件</param>
        /// <param name="maxExitCode">the highest exit code that still counts as success</param>
        /// <returns>false when the command exits with a higher code (its error output is logged) or throws</returns>
        public static bool ExecCmd(string commandStr, string execFile = "cmd.exe", int maxExitCode = 0)
        {
            LogQueue.CurrentLogQueue.Enqueue(new LogMsg(@"ExecCmd commandStr：" + commandStr + " ", LogType.Debug));
            try
            {
                using (Process p = new Process())
                {
                    p.StartInfo.FileName = execFile;
                    p.StartInfo.UseShellExecute = false;        //是否使用操作系统shell启动
                    p.StartInfo.RedirectStandardInput = true;//接受来自调用程序的输入信息
                    p.StartInfo.RedirectStandardOutput = false;
                    p.StartInfo.RedirectStandardError = true;//重定向标准错误输出
                    p.StartInfo.CreateNoWindow = true;//不显示程序窗口
                    p.Start();

                    if (!string.IsNullOrEmpty(commandStr))
                    {
                        // Appending "&exit" makes cmd quit after the command instead of waiting
                        // for more input, with the command's exit code.
                        p.StandardInput.WriteLine(commandStr + @"&exit");
                    }
                    p.StandardInput.AutoFlush = true;
                    StreamReader errorReader = p.StandardError;//截取错误输出流
                    StringBuilder errMsg = new StringBuilder();
                    errMsg.AppendLine($"{execFile} ErrorInfo:");
                    // Error output is drained before WaitForExit so the child cannot block on a
                    // full stderr pipe.
                    while (!errorReader.EndOfStream)
                        errMsg.AppendLine(errorReader.ReadLine());
                    p.WaitForExit();//等待程序执行完退出进程
                    if (p.ExitCode < 0 || p.ExitCode > maxExitCode)
                    {
                        LogQueue.CurrentLogQueue.Enqueue(new LogMsg(@"ExecCmd 失败：" + commandStr + " ExitCode:" + p.ExitCode + " " + errMsg, LogType.Error));
                        return false;
                    }
                    p.Close();
                }
                return true;
            }
            catch(Exception ex)
            {
                LogQueue.CurrentLogQueue.Enqueue(new LogMsg(@"ExecCmd 异常："+ commandStr + ex, LogType.Error));
                return false;
            }
        }
    }
}

/*
 * Collects assembly metadata into static properties, offers helpers that open a web address or
 * enforce an expiry date, gives a console entry point that only shows a notice, and runs
 * executables from the system directory with redirected output. InitAttributes must run before
 * Title, Website, UserAgent or CheckDeadline's default address are used, or those values stay
 * null. In SystemCommandManager, RunCommand resets two per-instance flags that the asynchronous
 * output handlers clear, and then polls those flags after the process exits.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.Windows;

namespace SetupApp
{
    public static class HAssembly
    {
        /// <summary>
        /// Reads the assembly of the method that called this one, which need not be this assembly.
        /// Properties whose attribute is missing are left as they were, which is null on the first
        /// call.
        /// </summary>
        public static void InitAttributes()
        {
            var assembly = System.Reflection.Assembly.GetCallingAssembly();
            FolderPath = System.IO.Path.GetDirectoryName(assembly.Location);
            var assemblyName = assembly.GetName();
            Name = assemblyName.Name;
            Version = string.Format("{0}.{1}.{2}.{3}", assemblyName.Version.Major, assemblyName.Version.Minor, assemblyName.Version.Build, assemblyName.Version.Revision);
            BitBase = Environment.Is64BitProcess ? "x64" : "x86";
            foreach (Attribute customAttribute in assembly.GetCustomAttributes(typeof(Attribute), true))
            {
                if (customAttribute is System.Reflection.AssemblyTitleAttribute)
                {
                    Title = (customAttribute as System.Reflection.AssemblyTitleAttribute).Title;
                }
                else if (customAttribute is System.Reflection.AssemblyCopyrightAttribute)
                {
                    Copyright = (customAttribute as System.Reflection.AssemblyCopyrightAttribute).Copyright;
                }
                else if (customAttribute is System.Reflection.AssemblyCompanyAttribute)
                {
                    Company = (customAttribute as System.Reflection.AssemblyCompanyAttribute).Company;
                }
                else if (customAttribute is System.Reflection.AssemblyProductAttribute)
                {
                    Product = (customAttribute as System.Reflection.AssemblyProductAttribute).Product;
                }
                else if (customAttribute is System.Reflection.AssemblyDescriptionAttribute)
                {
                    Description = (customAttribute as System.Reflection.AssemblyDescriptionAttribute).Description;
                }
                else if (customAttribute is System.Reflection.AssemblyTrademarkAttribute)
                {
                    // The trademark attribute holds the web address, and CheckDeadline opens it
                    // when it is given no address.
                    Website = (customAttribute as System.Reflection.AssemblyTrademarkAttribute).Trademark;
                }
            }
        }


        public static string UserAgent
        {
            get
            {
                return Name + "/" + Version + "_" + BitBase;
            }
        }

        public static string Name
        {
            get;
            private set;
        }
        public static string FolderPath
        {
            get;
            private set;
        }
        public static string Version
        {
            get;
            private set;
        }
        public static string Title
        {
            get;
            private set;
        }
        public static string Copyright
        {
            get;
            private set;
        }
        public static string Company
        {
            get;
            private set;
        }
        public static string Product
        {
            get;
            private set;
        }
        public static string Description
        {
            get;
            private set;
        }
        public static string Website
        {
            get;
            private set;
        }

        public static string BitBase
        {
            get;
            private set;
        }

        public static string CompanyEmail
        {
            get { return "contact@studio.example"; }
        }

        /// <summary>
        /// 分割版本号，获取版本名和发行号。
        /// </summary>
        /// <param name="fullVersion">版本号</param>
        /// <returns>版本名和发行号</returns>
        public static Tuple<string, ushort> SplitVersion(string fullVersion)
        {
            // A null input returns null instead of a tuple.
            if (fullVersion == null)
            {
                return null;
            }
            int index = fullVersion.LastIndexOf('.');
            var version = fullVersion.Substring(0, index);
            ushort release = ushort.Parse(fullVersion.Substring(index + 1));
            return new Tuple<string, ushort>(version, release);
        }
    }

    internal static class HMisc
    {
        /// <summary>
        /// Only a Win32Exception, raised when nothing can open the address, leads to the fallback
        /// below. Any other exception type propagates to the caller.
        /// </summary>
        internal static bool TryOpenURL(string url)
        {
            try
            {
                System.Diagnostics.Process.Start(url);
                return true;
            }
            catch (Win32Exception)
            {
                try
                {
                    // If the clipboard call fails, for example on a non-STA thread, the catch
                    // shows the address without copying it.
                    System.Windows.Clipboard.Clear();
                    System.Windows.Clipboard.SetText(url);
                    System.Windows.MessageBox.Show("打开网站失败！已把以下网址复制到剪粘板，请手动粘贴到您的浏览器地址栏中打开。\r\n" + url, HAssembly.Title, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                }
                catch (Exception)
                {
                    System.Windows.MessageBox.Show("打开网站失败！请手动打开：\r\n" + url, HAssembly.Title, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                }
                // Returns false after either fallback message, so callers can tell the browser did
                // not open.
                return false;
            }
        }


        internal static bool CheckDeadline(DateTime deadline, string url = null)
        {
            // The deadline day itself already counts as expired, because the comparison is >=
            // against today's date.
            if (DateTime.Today >= deadline)
            {
                System.Windows.MessageBox.Show("本软件的有效期已过，请到官方网站下载最新版本的软件！", "版本过期", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                if (url == null)
                {
                    url = HAssembly.Website;
                }
                // The result of TryOpenURL is ignored, so an expired build returns false even if
                // the site opened.
                TryOpenURL(url);
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// 主程序类，程序入口点。
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Only prints a notice that this file is for install and uninstall, then waits for a key.
        /// </summary>
        static void Main(string[] args)
        {
            Console.WriteLine("本程序文件只用于安装和卸载。\r\n按任意键退出。");
            Console.ReadKey();
        }
    }

    /// <summary>
    /// The flags are per instance and reset at the start of each RunCommand, so overlapping calls
    /// on one instance share them.
    /// </summary>
    public class SystemCommandManager
    {
        /// <summary>
        /// Holds the last non-empty stderr line, or the timeout message set in RunCommand.
        /// </summary>
        public string ErrorMessage { get; private set; }

        public string WorkingDirectory { get; set; }
        public Action<string> LogOutputAction { get; set; }
        public Action<string> LogErrorAction { get; set; }

        /// <summary>
        /// Each flag stays true until its handler fires at least once. The end of a stream also
        /// raises the event with null Data, so a silent process still clears both flags.
        /// </summary>
        private bool _lockError = true;
        private bool _lockOutput = true;

        private void ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                ErrorMessage = e.Data;
                LogErrorAction?.Invoke("命令行错误：" + e.Data);
            }
            _lockError = false;
        }

        private void OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (LogOutputAction != null && !string.IsNullOrEmpty(e.Data))
            {
                LogOutputAction("命令行输出：" + e.Data);
            }
            _lockOutput = false;
        }

        /// <summary>
        /// 执行DOS命令，返回是否执行成功。
        /// </summary>
        /// <param name="command">命令</param>
        /// <param name="arguments">命令参数</param>
        /// <param name="millisecondsTimeout">超时时间，0=不检测</param>
        /// <returns>操作是否成功</returns>
        public bool RunCommand(string command, string arguments, int millisecondsTimeout)
        {
            _lockError = true;
            _lockOutput = true;
            ErrorMessage = null;
            LogOutputAction?.Invoke("开始执行命令“" + command + " " + arguments + "”");
            var p = new Process();
            // The command is resolved against the system directory. A rooted command path replaces
            // that directory in Path.Combine.
            p.StartInfo.FileName = System.IO.Path.Combine(Environment.SystemDirectory, command);
            p.StartInfo.Arguments = arguments;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.CreateNoWindow = true;
            p.EnableRaisingEvents = true;
            p.StartInfo.WorkingDirectory = this.WorkingDirectory;
            p.OutputDataReceived += OutputDataReceived;
            p.ErrorDataReceived += ErrorDataReceived;
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // With a timeout of 0 the call returns true at once and never waits. Output still
            // reaches the callbacks as it arrives.
            if (millisecondsTimeout == 0)
            {
                LogOutputAction?.Invoke("命令“" + command + " " + arguments + "”已在执行，立即返回。");
                return true;
            }
            bool exited = p.WaitForExit(millisecondsTimeout);
            if (!exited)
            {
                // On timeout the process is killed and exited stays false.
                p.Kill();
            }
            else //异步回调，延迟至少500毫秒（防止虽然p.WaitForExit返回true，但_lockError或_lockOutput未改变导致提前判定）。
            {
                ushort delaycount = 0;
                // For example, 3000 ms gives 6: after the first 500 ms sleep, the loop sleeps at
                // counts 1 to 5 and gives up at 6, about 3000 ms of grace in all. A negative
                // timeout makes WaitForExit wait without limit, and the loop then gives up on its
                // first pass.
                float maxdelaycount = millisecondsTimeout / 500f;
                System.Threading.Thread.Sleep(500);//延迟500毫秒。
                while (_lockError || _lockOutput)
                {
                    if (++delaycount >= maxdelaycount)
                    {
                        exited = false;
                        break;
                    }
                    System.Threading.Thread.Sleep(500);
                }
            }
            // The timeout message is set only while the stderr flag is still set. If only the
            // stdout flag is stuck, the call returns false and ErrorMessage keeps its earlier
            // value.
            if (!exited && _lockError)
            {
                ErrorMessage = "命令“" + command + " " + arguments + "”超时未能完成！";
                LogErrorAction?.Invoke(ErrorMessage);
            }
            // True means the process exited and both streams reported within the grace period. The
            // process exit code is never checked.
            return exited;
        }
    }
}

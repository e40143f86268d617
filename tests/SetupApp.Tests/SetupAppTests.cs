/*
 * xUnit tests that exercise the SetupApp assembly directly. Starting the executable checks its
 * console notice, and SplitVersion is checked on a four-part version and on null.
 * SystemCommandManager is driven through sh to check output and error logging and the timeout.
 * SetupInstaller is run with an InstallContext built from "name=value" parameter strings. The
 * command tests rely on sh, pwd and touch being available.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SetupApp.Tests
{
    public class SetupAppTests
    {
        [Fact]
        public void StartPrintsNoticeAndExitsOnKey()
        {
            var startInfo = new ProcessStartInfo(typeof(HAssembly).Assembly.Location)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using (var p = Process.Start(startInfo))
            {
                // One character followed by closing input gives the program the key it waits for,
                // so it can exit and ReadToEnd can return.
                p.StandardInput.Write("x");
                p.StandardInput.Close();
                Assert.Contains("本程序文件只用于安装和卸载", p.StandardOutput.ReadToEnd());
                Assert.True(p.WaitForExit(30000));
            }
        }

        [Fact]
        public void SplitVersionSeparatesRelease()
        {
            Assert.Equal(Tuple.Create("1.2.3", (ushort)4), HAssembly.SplitVersion("1.2.3.4"));
            Assert.Null(HAssembly.SplitVersion(null));
        }

        [Fact]
        public void RunCommandLogsOutputAndErrors()
        {
            var output = new List<string>();
            var errors = new List<string>();
            var manager = new SystemCommandManager { LogOutputAction = s => output.Add(s), LogErrorAction = s => errors.Add(s) };
            // sh writes two lines to output and one to error. Each line should be logged with its
            // prefix, while ErrorMessage holds the bare error text.
            Assert.True(manager.RunCommand("sh", "-c \"echo one; echo two; echo bad >&2\"", 10000));
            Assert.Contains("命令行输出：one", output);
            Assert.Contains("命令行输出：two", output);
            Assert.Equal(new[] { "命令行错误：bad" }, errors);
            Assert.Equal("bad", manager.ErrorMessage);
        }

        [Fact]
        public void RunCommandKillsCommandAfterTimeout()
        {
            var manager = new SystemCommandManager();
            // sh的子进程sleep仍占用管道，所以判定超时时错误流尚未结束。
            Assert.False(manager.RunCommand("sh", "-c \"sleep 3; true\"", 500));
            // The expected message quotes the command and its arguments exactly as they were
            // passed.
            Assert.Equal("命令“sh -c \"sleep 3; true\"”超时未能完成！", manager.ErrorMessage);
        }

        [Fact]
        public void UninstallRunsCommandInProgramFolder()
        {
            // With logtoconsole=true, InstallContext.LogMessage writes to Console.Out, which is
            // redirected below so the logged pwd output can be read.
            var installer = new SetupInstaller { Context = new InstallContext(null, new[] { "command=pwd", "logtoconsole=true" }) };
            var console = Console.Out;
            var currentDirectory = Environment.CurrentDirectory;
            var log = new StringWriter();
            Console.SetOut(log);
            // Moving the current directory to the temp folder shows that pwd ran in
            // HAssembly.FolderPath and not in the process's current directory.
            Environment.CurrentDirectory = Path.GetTempPath();
            try
            {
                installer.Uninstall(new Hashtable());
            }
            finally
            {
                // Both are restored in finally so that a throwing Uninstall does not leave them
                // changed for other tests.
                Console.SetOut(console);
                Environment.CurrentDirectory = currentDirectory;
            }
            Assert.Equal("SetupApp", HAssembly.Name);
            Assert.Equal("https://studio.example/", HAssembly.Website);
            Assert.Equal("SetupApp/1.0.0.0_" + (Environment.Is64BitProcess ? "x64" : "x86"), HAssembly.UserAgent);
            Assert.Contains("命令行输出：" + HAssembly.FolderPath, log.ToString());
        }

        [Fact]
        public void InstallStopsAtExpiryCheckBeforeCommand()
        {
            var marker = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var installer = new SetupInstaller { Context = new InstallContext(null, new[] { "command=touch", "arguments=" + marker }) };
            // Mono没有WPF，有效期检查的消息框无法运行，安装在执行命令前就中止。
            Assert.Throws<FileNotFoundException>(() => installer.Install(new Hashtable()));
            // The marker's absence shows that the touch command never ran.
            Assert.False(File.Exists(marker));
        }
    }
}

/*
 * Hooks the install host calls. Install checks the expiry first through HMisc and, if that check
 * fails, aborts with an InstallException before any install work is done. Otherwise Install and
 * Uninstall each run the base step and then an optional command taken from the install parameters.
 * HAssembly.InitAttributes is called at the start of both paths, before HAssembly.FolderPath is
 * read.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;

namespace SetupApp
{
    /// <summary>
    /// 安装程序类，由安装宿主（InstallUtil或MSI自定义操作）调用。
    /// </summary>
    [RunInstaller(true)]
    public class SetupInstaller : Installer
    {
        private static readonly DateTime Deadline = new DateTime(2027, 8, 1);

        public override void Install(IDictionary stateSaver)
        {
            HAssembly.InitAttributes();
            if (!HMisc.CheckDeadline(Deadline))
            {
                throw new InstallException("本软件的有效期已过，安装已取消。");
            }
            base.Install(stateSaver);
            RunCommand();
        }

        public override void Uninstall(IDictionary savedState)
        {
            HAssembly.InitAttributes();
            base.Uninstall(savedState);
            RunCommand();
        }

        /// <summary>
        /// 在程序所在文件夹执行安装参数command和arguments给出的命令，未给出命令时不执行。
        /// </summary>
        private void RunCommand()
        {
            var command = Context.Parameters["command"];
            if (string.IsNullOrEmpty(command))
            {
                return;
            }
            var manager = new SystemCommandManager();
            manager.WorkingDirectory = HAssembly.FolderPath;
            manager.LogOutputAction = Context.LogMessage;
            manager.LogErrorAction = Context.LogMessage;
            // The command gets 60000 ms. A false result becomes an InstallException carrying the
            // manager's ErrorMessage. That fails the install or uninstall after the base step has
            // already run.
            if (!manager.RunCommand(command, Context.Parameters["arguments"], 60000))
            {
                throw new InstallException(manager.ErrorMessage);
            }
        }
    }
}

// Stand-in for Windows Installer's part: calls the installer's custom actions as Windows Installer
// would, with a session holding INSTALLDIR, and prints each result.
//   install <INSTALLDIR>    CreateAddInAction, then InstallCppRuntimeAction as the Finish button would
//   uninstall <INSTALLDIR>  RemoveAddInAction with REMOVE=ALL
using System;
using ElectricitySetupProject;
using Microsoft.Deployment.WindowsInstaller;

namespace InstallerHost
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 2 || (args[0] != "install" && args[0] != "uninstall"))
            {
                Console.Error.WriteLine("usage: InstallerHost.exe install|uninstall <INSTALLDIR>");
                return 2;
            }

            var session = new Session();
            session["INSTALLDIR"] = args[1];
            if (args[0] == "install")
            {
                Console.WriteLine("CreateAddInAction: " + AddInActions.CreateAddInAction(session));
                Console.WriteLine("AddRedestributable: " + AddInActions.InstallCppRuntimeAction(session));
            }
            else
            {
                session["REMOVE"] = "ALL";
                Console.WriteLine("RemoveAddInAction: " + AddInActions.RemoveAddInAction(session));
            }

            return 0;
        }
    }
}

using System.Diagnostics;
using System.IO;

namespace Prisarix.SetupCommon
{
    /// <summary>
    /// Устанавливает распространяемые среды выполнения.
    /// </summary>
    public static class Redistibutable
    {
        /// <summary>
        /// Тихо запускает каждый установщик из папки, по одному, дожидаясь завершения каждого.
        /// </summary>
        /// <param name="folder">Папка с установщиками.</param>
        public static void InstallRuntimes(string folder)
        {
            foreach (var installer in Directory.GetFiles(folder, "*.exe"))
            {
                using (var process = Process.Start(new ProcessStartInfo(installer, "/q") { UseShellExecute = false }))
                {
                    process.WaitForExit();
                }
            }
        }
    }
}

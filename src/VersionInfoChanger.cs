using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Prisarix.SetupCommon;

namespace ElectricitySetupProject
{
    /// <summary>
    /// Меняет информацию о версии Dll.
    /// </summary>
    public sealed class VersionInfoChanger
    {
        private const int Windows1251Codepage = 1251;

        /// <summary>
        /// Uses the current directory rather than the executable's folder, so the tool is found
        /// only when the builder starts from its own output folder.
        /// </summary>
        private static readonly string SetVerInfoDirectory = Path.Combine(Directory.GetCurrentDirectory(), @"..\..\..\InstallPack\Tools");
        private static readonly string SetVerInfoFileName = "SetVerInfo.exe";

        // Исключения файлов, для которых не нужнно менять версию.
        private static readonly List<string> ExcludeFiles = new List<string>
        {
            "HelixToolkit", "JetBrains", "WPFToolkit.Extended.dll", "Newtonsoft", "HelixToolkit",
            "ICSharpCode.SharpZipLib", "Meshellator", "Xbim", "Nexus", "log4net", "Fluent", "Esent", "cli_", "Microsoft",
            "NamedPipeWrapper", "MathNet", "netstandard", "Microsoft", "sql", "System"
        };

        private readonly ISetupInfoProvider _setupInfoProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="VersionInfoChanger"/> class.
        /// </summary>
        /// <param name="setupInfoProvider">Провайдер информации об установке.</param>
        public VersionInfoChanger(ISetupInfoProvider setupInfoProvider)
        {
            _setupInfoProvider = setupInfoProvider;
        }

        /// <summary>
        /// Меняет информацию о версии файлов, лежащих в папке.
        /// </summary>
        /// <param name="directoryPath">Папка.</param>
        public void Change(string directoryPath)
        {
            var applicationInfo = _setupInfoProvider.ApplicationInfo;
            var productName = applicationInfo.ApplicationName;

            // Exclusions match the file name only, so the folder's own path excludes nothing.
            var dlls = Directory.EnumerateFiles(directoryPath, "*.dll")
                .Where(f => !ExcludeFiles.Any(e => Path.GetFileName(f).Contains(e)))
                .ToList();

            // SetVerInfo reads this shared inf file, which is rewritten on each run in codepage
            // 1251 so the Cyrillic text survives.
            using (var fs = new FileStream(Path.Combine(SetVerInfoDirectory, "SetVerInfo.inf"), FileMode.Create))
            using (var sw = new StreamWriter(fs, Encoding.GetEncoding(Windows1251Codepage)))
            {
                sw.WriteLine("[FixedFileInfo]");
                sw.WriteLine($"VersionMajor = {applicationInfo.Version.Major}");
                sw.WriteLine($"VersionMinor = {applicationInfo.Version.Minor}");
                sw.WriteLine($"VersionBuildMajor = {applicationInfo.Version.Build}");
                sw.WriteLine($"VersionBuildMinor = {applicationInfo.Version.Revision}");
                sw.WriteLine("[StrFileInfo]");
                sw.WriteLine("CompanyName = " + _setupInfoProvider.CompanyInfo.CompanyName);
                sw.WriteLine("LegalCopyright = Copyright © 2019 Prisarix Razrabotka");
                sw.WriteLine("ProductName = " + productName);
                sw.WriteLine("[FileDescription]");
                foreach (var dllPath in dlls)
                {
                    sw.WriteLine(new FileInfo(dllPath).Name + " = " + productName + " binary module");
                }
            }

            foreach (var dll in dlls)
            {
                // Waits for each stamp, so the files are collected and packaged only once stamped;
                // the path is quoted, as it may hold spaces.
                Process.Start(new ProcessStartInfo(Path.Combine(SetVerInfoDirectory, SetVerInfoFileName), $"\"{dll}\""))?.WaitForExit();
            }
        }
    }
}

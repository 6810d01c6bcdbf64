/*
 * Builds the add-in's MSI and a setup.exe wrapper around it. Build configures a WixSharp project
 * from the product description and wires up the upgrade prompt, the custom actions and the dialog
 * flow. It then stamps version info into the DLLs in the build folder and packages those DLLs and
 * folders into Program Files, and the data folders into local app data. The MSI is then signed
 * when signing is on, and setupbld bundles it into an exe that is signed the same way. Signing
 * depends on a static flag that Build sets before any file is signed, and runs a batch script with
 * each matching certificate in turn.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Deployment.WindowsInstaller;
using Prisarix.SetupCommon;
using WixSharp;
using WixSharp.CommonTasks;
using WixSharp.Controls;
using File = WixSharp.File;

namespace ElectricitySetupProject
{
    internal static class Program
    {
        private static void Main()
        {
            // With this set to false, every SignFile call returns at once. Setting it to true runs
            // the signing script on the product DLLs, the MSI and the exe.
            var enableFileSigning = false;
            AddInMsiBuilder.Build(ProductInfo.Instance, enableFileSigning);
        }
    }

    internal static class AddInMsiBuilder
    {
        private const int PauseAfterSigningInMilliseconds = 1000;
        private static readonly JSignerToolPrisarix JSigner = new JSignerToolPrisarix();

        /// <summary>
        /// Shared switch read by SignFile. Build overwrites it on each call, so it must be set
        /// before any signing happens.
        /// </summary>
        private static bool EnableFileSigning = false;
        
        internal static void Build(ISetupInfoProvider setupInfoProvider, bool enableFileSigning)
        {
            var appInfo = setupInfoProvider.ApplicationInfo;

            EnableFileSigning = enableFileSigning;

            var project =
                new ManagedProject(
                    appInfo.ApplicationName)
                {
                    GUID = appInfo.Guid
                };

            // The Russian language and the 1251 codepage match the Russian localization file set
            // below.
            project.Language = "ru-ru";
            project.Version = appInfo.Version;
            project.Encoding = System.Text.Encoding.Default;
            project.Codepage = "1251";
            // This code stays the same across versions, so MajorUpgrade and the Load handler can
            // find an earlier installed version by it.
            project.UpgradeCode = new Guid("DA9C9392-93D1-46D9-98D5-4EFA6B2B4F30");
            project.LocalizationFile = @"Data\WixUI_ru-ru.wxl";
            project.LicenceFile = @"Data\License.rtf";
            project.ValidateBackgroundImage = false;
            project.BackgroundImage = @"Data\background_banner.bmp";
            project.BannerImage = @"Data\top_banner.bmp";
            // Scheduled after InstallInitialize, so the older version is removed before the new
            // files are installed. Installing over a newer version stops with the message below.
            project.MajorUpgrade = new MajorUpgrade()
            {
                Schedule = UpgradeSchedule.afterInstallInitialize,
                DowngradeErrorMessage =
                    $"Более новая версия {appInfo.ApplicationName} уже установлена на этом компьютере.\nУстановка будет прервана."
            };
            project.ControlPanelInfo.Manufacturer = setupInfoProvider.CompanyInfo.CompanyName;
            project.ControlPanelInfo.ProductIcon = @"Data\icon.ico";

            // The Load handler runs when the MSI starts and may cancel the install after asking
            // the user.
            project.Load += ProjectOnLoad;
            CustomActionsInstaller.AddCustomActions(project);
            UiConstructor.SetupUiSettings(project);

            // Version stamping must finish before AddDirectoriesAndFiles signs and collects the
            // DLLs, because changing a file after it is signed breaks its signature.
            var changer = new VersionInfoChanger(setupInfoProvider);
            changer.Change(setupInfoProvider.BuildPath);

            AddDirectoriesAndFiles(project, setupInfoProvider);

            var assemblyVersion = $"{appInfo.Version.Major}.{appInfo.Version.Minor}.{appInfo.Version.Build}.{appInfo.Version.Revision}";
            project.OutDir = $"..\\..\\MSI\\{appInfo.ApplicationName}\\{assemblyVersion}";
            project.Platform = Platform.x64;
            // BuildMsi returns the MSI path. The MSI is signed before it is wrapped, so the exe
            // carries the signed package.
            var msi = project.BuildMsi();
            SignFile(msi);

            CreateSetupExe(msi);
        }

        private static void CreateSetupExe(string msi)
        {
            var setupExe = Path.ChangeExtension(msi, ".exe");

            var setupBld = Path.GetFullPath(@"..\..\SetupExe\setupbld.exe");
            var smallSetup = Path.GetFullPath(@"..\..\SetupExe\setup.exe");

            // setupbld combines the bootstrapper stub and the MSI into the exe. The build waits
            // for it so that signing sees the finished file; if Start returns no process, the wait
            // is skipped.
            Process.Start(setupBld, $"-out \"{setupExe}\" -mpsu \"{msi}\" -setup \"{smallSetup}\"")?.WaitForExit();

            SignFile(setupExe);
        }

        private static void SignFile(string fileName)
        {
            if (!EnableFileSigning)
            {
                return;
            }

            JSigner.Sign(fileName);
            // Waits one second after each signature before the file is used further.
            Thread.Sleep(PauseAfterSigningInMilliseconds);
        }

        /// <summary>
        /// Добавляет папки и файлы в проект.
        /// </summary>
        /// <param name="project">Проект.</param>
        /// <param name="setupInfoProvider">Провайдер информации о продукте.</param>
        private static void AddDirectoriesAndFiles(Project project, ISetupInfoProvider setupInfoProvider)
        {
            AddBinaries(project, setupInfoProvider);
            AddProgramData(project, setupInfoProvider);
        }

        /// <summary>
        /// Добавляет папку Бинарников.
        /// </summary>
        /// <param name="project">Проект.</param>
        /// <param name="setupInfoProvider">Провайдер информации о продукте.</param>
        private static void AddBinaries(Project project, ISetupInfoProvider setupInfoProvider)
        {
            // Only the top-level DLLs of the build folder become files here, and other top-level
            // files are not packaged. Subfolders are taken whole below.
            var assemblyDirectory = setupInfoProvider.BuildPath;

            var binaries = new List<WixEntity>(Directory.EnumerateFiles(assemblyDirectory, "*.dll")
                .Select(file => new File(file)));
            
            // Only the product's own "Galmeria." DLLs are signed in place, before the MSI build
            // reads them.
            binaries.Where(b =>
                {
                    // b.Name holds the source path given to File, so the file name is taken from
                    // it. The prefix test is case-sensitive.
                    var fileName = Path.GetFileName(b.Name);

                    return fileName is not null && fileName.StartsWith("Galmeria.");
                })
                .ForEach(b => SignFile(b.Name));

            // Each subfolder is packaged recursively with only read and execute rights for Users
            // and Everyone, while the data folders also get write rights.
            var dirs = Directory.EnumerateDirectories(assemblyDirectory)
                .Select(d => CreateDir(assemblyDirectory, Path.GetFileName(d), usersPermission: GenericPermission.Execute | GenericPermission.Read));
            binaries.AddRange(dirs);

            // Adds the Redistributable folder beside the DLLs, so that INSTALLDIR\Redistributable
            // exists for the runtime action.
            AddRedistributable(binaries, setupInfoProvider);

            // IsInstallDir makes this folder INSTALLDIR, the value the custom actions read. The
            // user can change it in the install folder dialog.
            var binDir = new Dir($@"%ProgramFiles%\{setupInfoProvider.CompanyInfo.CompanyName}\{setupInfoProvider.ApplicationInfo.ApplicationName}",
                binaries.ToArray())
            {
                IsInstallDir = true
            }; 
            project.AddDir(binDir);
        }

        /// <summary>
        /// Добавляет перераспределямые файлы.
        /// </summary>
        /// <param name="binaries">Список бинарников должен содержать папку перераспределямых файлов.</param>
        /// <param name="setupInfoProvider">Провайдер информации о продукте.</param>
        private static void AddRedistributable(List<WixEntity> binaries, ISetupInfoProvider setupInfoProvider)
        {
            // The runtime installer is taken from the builder's own folder. If it is missing, the
            // build stops with an exception whose message is the expected path.
            var builderDirectory = System.Reflection.Assembly.GetExecutingAssembly().GetDirectory();
            var redistPath = Path.Combine(builderDirectory, "Redistributable", "vc2005_redist.x64.exe");
            if (!System.IO.File.Exists(redistPath))
            {
                throw new Exception(redistPath);
            }

            var files = new List<WixEntity> { new File(redistPath) };

            // Users and Everyone may only read and run the runtime installer, while Administrators
            // may also write to its folder.
            var redist = new Dir("Redistributable", files.ToArray()) 
            { 
                Permissions = new DirPermission[]
                {
                    new DirPermission("Users", GenericPermission.Execute | GenericPermission.Read),
                    new DirPermission("Administrators", GenericPermission.Execute | GenericPermission.Read | GenericPermission.Write),
                    new DirPermission("Everyone", GenericPermission.Execute | GenericPermission.Read)
                }
            };

            binaries.Add(redist);
        }

        /// <summary>
        /// Добавляет папку ProgramData.
        /// </summary>
        /// <param name="project">Проект.</param>
        /// <param name="setupInfoProvider">Провайдер информации о продукте.</param>
        private static void AddProgramData(Project project, ISetupInfoProvider setupInfoProvider)
        {
            var dataDirectory = setupInfoProvider.ApplicationDataPath;
            // Only the subfolders of the data path are packaged, and files lying directly in it
            // are left out.
            var dirs = Directory.EnumerateDirectories(dataDirectory)
                .Select(d => CreateDir(dataDirectory, Path.GetFileName(d)));
            // The root data folder under local app data is writable by all three groups.
            // CreateDir's default rights give its subfolders the same access.
            var dataDir = new Dir($@"%LocalAppDataFolder%\{setupInfoProvider.CompanyInfo.CompanyName}\{setupInfoProvider.ApplicationInfo.ApplicationName}",
                dirs.ToArray<WixEntity>()) 
            { 
                Permissions = new DirPermission[]
                {
                    new DirPermission("Users", GenericPermission.Execute | GenericPermission.Read | GenericPermission.Write),
                    new DirPermission("Administrators", GenericPermission.Execute | GenericPermission.Read | GenericPermission.Write),
                    new DirPermission("Everyone", GenericPermission.Execute | GenericPermission.Read | GenericPermission.Write)
                }
            };

            project.AddDir(dataDir);
        }

        /// <summary>
        /// Создаёт папки с файлами.
        /// </summary>
        /// <param name="dataDirectory">Путь к папке с файлами.</param>
        /// <param name="relativePath">Путь внутри папки с файлами.</param>
        /// <param name="filePattern">Шаблон имени файла, если нужно выбрать определённые файлы, а не все.</param>
        /// <param name="usersPermission">Права Users и Everyone; запись нужна только папкам данных, не программы.</param>
        /// <returns>Папка с данными.</returns>
        private static Dir CreateDir(string dataDirectory, string relativePath, string filePattern = null,
            GenericPermission usersPermission = GenericPermission.Execute | GenericPermission.Read | GenericPermission.Write)
        {
            // Builds the folder tree recursively, adding subfolders first and then files, and
            // gives each subfolder the same user rights. For A holding x.txt and B\y.txt, the
            // result is Dir A { Dir B { y.txt }, x.txt }.
            var fullDirectoryPath = Path.Combine(dataDirectory, relativePath);

            var dataDirFiles = new List<WixEntity>();
            var dirs = Directory.EnumerateDirectories(fullDirectoryPath)
                .Select(d => CreateDir(fullDirectoryPath, Path.GetFileName(d), usersPermission: usersPermission));
            var files = Directory.EnumerateFiles(fullDirectoryPath, filePattern ?? "*")
                .Select(f => new File(f));

            dataDirFiles.AddRange(dirs);
            dataDirFiles.AddRange(files);

            var dir = new Dir(relativePath, dataDirFiles.ToArray())
            {
                Permissions = new DirPermission[]
                {
                    new DirPermission("Users", usersPermission),
                    new DirPermission("Administrators", GenericPermission.Execute | GenericPermission.Read | GenericPermission.Write),
                    new DirPermission("Everyone", usersPermission)
                }
            };

            return dir;
        }
        
        /// <summary>
        /// Обработчик событий при выполнении инсталлятора.
        /// </summary>
        /// <param name="setupEventArgs">Аргументы события.</param>
        private static void ProjectOnLoad(SetupEventArgs setupEventArgs)
        {
            // Only a fresh install is checked. Repair, change and removal pass straight through.
            if (!setupEventArgs.IsInstalling)
            {
                return;
            }

            // Looks up an installed version by the fixed upgrade code. A null result means no
            // version is present, so the install goes on without asking.
            var installedVersion = AppSearch.GetProductVersionFromUpgradeCode(setupEventArgs.UpgradeCode);
            if (installedVersion == null)
            {
                return;
            }

            if (Version.Parse(setupEventArgs.Session["ProductVersion"]) <= installedVersion)
            {
                return;
            }

            var result = System.Windows.Forms.MessageBox.Show(
                $"Обнаружена предыдущая версия программы.\nУстановленная версия: {installedVersion}. " +
                $"Старая версия будет удалена.\nПродолжить установку?",
                "Установка " + setupEventArgs.ProductName,
                System.Windows.Forms.MessageBoxButtons.YesNo,
                System.Windows.Forms.MessageBoxIcon.Asterisk,
                System.Windows.Forms.MessageBoxDefaultButton.Button1,
                System.Windows.Forms.MessageBoxOptions.DefaultDesktopOnly);

            // Yes lets the install continue. Any other answer returns UserExit, which cancels the
            // installation.
            setupEventArgs.Result = result == System.Windows.Forms.DialogResult.Yes
                ? ActionResult.Success
                : ActionResult.UserExit;
        }
    }

    /// <summary>
    /// Signs a file by running a batch script through cmd.exe with each matching certificate name
    /// until one run reports success.
    /// </summary>
    public class JSignerTool
    {
        private readonly string _jBatFullFilePath;
        private readonly string _certificateName;

        protected JSignerTool(string jBatFullFilePath, string certificateName)
        {
            _jBatFullFilePath = jBatFullFilePath;
            _certificateName = certificateName;
        }

        private string GetCommand(string fileName, string certificateName)
        {
            return "/C " + _jBatFullFilePath + " \"" + fileName + "\" " + certificateName;
        }

        public void Sign(string fileName)
        {
            // Certificates are tried in the order the folder listing returns them. If none is
            // found or none succeeds, the last output is printed and an exception stops the build.
            var all = GetAllCertificates();
            string result = string.Empty;
            foreach (var cert in all)
            {
                if (Sign(fileName, cert, out result))
                {
                    Console.Out.WriteLine("File " + fileName + " is signed");
                    return;
                }
            }
            Console.Out.WriteLine(result);
            throw new Exception("File is not signed");
        }

        private List<string> GetAllCertificates()
        {
            var certificates = new List<string>();
            // Certificate names are the file names, without extension, in the Certificates\OEM
            // folder next to the script. A name is kept when it contains the configured
            // certificate name.
            var dirPath = Path.GetDirectoryName(_jBatFullFilePath) + "\\Certificates\\OEM";
            foreach (var file in Directory.GetFiles(dirPath))
            {
                var nameWithoutExtension = Path.GetFileNameWithoutExtension(file);
                if (nameWithoutExtension.Contains(_certificateName))
                    certificates.Add(nameWithoutExtension);
            }
            return certificates;
        }

        private bool Sign(string fileName, string certificateName, out string result)
        {
            var command = GetCommand(fileName, certificateName);
            // The command runs twice and only the second run's output is kept. The run counts as a
            // success when that output contains "is already signed".
            TrySign(command);
            result = TrySign(command);
            return result.Contains("is already signed");
        }

        private static string TrySign(string command)
        {
            var processStartInfo = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                Arguments = command,
                UseShellExecute = false
            };

            using var process = new Process
            {
                StartInfo = processStartInfo
            };
            process.Start();
            // Both pipes are drained while the batch runs, so a full pipe cannot stall it.
            var output = process.StandardOutput.ReadToEndAsync();
            // Standard error is read asynchronously with no handler, so that its pipe keeps
            // emptying.
            process.BeginErrorReadLine();
            // Waits up to one minute (1000 * 60 * 1 ms). On timeout, Console.Out is pointed at a
            // new auto-flushing writer on standard output, the process is killed and a
            // TimeoutException is thrown.
            if (process.WaitForExit(1000 * 60 * 1) == false)
            {
                var stdOut = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
                Console.SetOut(stdOut);

                Console.Out.WriteLine("TimeoutException");
                process.Kill();
                throw new TimeoutException();
            }
            // output.Result is complete because the process has exited and closed its output.
            return output.Result;
        }
    }

    /// <summary>
    /// Sets the script and certificate name for this product. The script path is five levels above
    /// the folder of the running executable.
    /// </summary>
    public sealed class JSignerToolPrisarix : JSignerTool
    {
        private const string SignBatFileName = "SignModuleExOEM.bat";
        private const string SignToolDirectory = @"..\..\..\..\..\InstallPack\CodeSign";
        private const string CertificatePrisarixFile = "Prisarix_2023_CodeSignKey";

        public JSignerToolPrisarix() :
            base(Path.Combine(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath), SignToolDirectory, SignBatFileName), CertificatePrisarixFile)
        {
        }
    }
}

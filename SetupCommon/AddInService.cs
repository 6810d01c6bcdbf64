using System;
using System.IO;
using System.Xml.Linq;
using Autodesk.RevitAddIns;

namespace Prisarix.SetupCommon
{
    /// <summary>
    /// Регистрирует плагин в Revit манифестами .addin.
    /// </summary>
    public static class AddInService
    {
        /// <summary>
        /// Пишет манифест для каждой поддерживаемой версии Revit.
        /// </summary>
        /// <param name="setupInfoProvider">Провайдер информации о продукте.</param>
        /// <param name="installFolder">Папка установки со сборками плагина.</param>
        public static void GenerateAddIn(ISetupInfoProvider setupInfoProvider, string installFolder)
        {
            var applicationInfo = setupInfoProvider.ApplicationInfo;
            foreach (var version in setupInfoProvider.SupportedVersions)
            {
                var manifest = new XDocument(
                    new XElement("RevitAddIns",
                        new XElement("AddIn",
                            new XAttribute("Type", "Application"),
                            new XElement("Name", applicationInfo.ApplicationName),
                            new XElement("Assembly", Path.Combine(installFolder, applicationInfo.Modules[version])),
                            new XElement("AddInId", applicationInfo.Guid.ToString().ToUpperInvariant()),
                            new XElement("FullClassName", applicationInfo.ClassName),
                            new XElement("VendorId", setupInfoProvider.CompanyInfo.CompanyName))));

                var manifestPath = GetManifestPath(applicationInfo, version);
                Directory.CreateDirectory(Path.GetDirectoryName(manifestPath));
                manifest.Save(manifestPath);
            }
        }

        /// <summary>
        /// Удаляет манифесты всех поддерживаемых версий Revit.
        /// </summary>
        /// <param name="setupInfoProvider">Провайдер информации о продукте.</param>
        public static void RemoveAddIn(ISetupInfoProvider setupInfoProvider)
        {
            foreach (var version in setupInfoProvider.SupportedVersions)
            {
                var manifestPath = GetManifestPath(setupInfoProvider.ApplicationInfo, version);
                if (File.Exists(manifestPath))
                {
                    File.Delete(manifestPath);
                }
            }
        }

        /// <summary>
        /// Манифест лежит в общей папке надстроек Revit этого года: ...\Autodesk\Revit\Addins\2016.
        /// </summary>
        private static string GetManifestPath(ApplicationInfo applicationInfo, RevitVersion version)
        {
            var year = version.ToString().Substring("Revit".Length);

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Autodesk", "Revit", "Addins", year, applicationInfo.ApplicationName + ".addin");
        }
    }
}

/*
 * Describes the one product this installer ships: its name, the Revit entry-point class, the
 * company, a fixed add-in GUID and, for each supported Revit release, the add-in DLL built for
 * that release. A single shared instance is created with the type and passed to the MSI builder
 * and the custom actions. Those callers read the application info, the supported versions and the
 * two source folders from it. The version is taken from this builder assembly, so the package
 * version follows the builder's version.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using Autodesk.RevitAddIns;
using Prisarix.SetupCommon;
using File = System.IO.File;
using Path = System.IO.Path;

namespace ElectricitySetupProject
{
    /// <summary>
    /// Информация о продукте.
    /// </summary>
    public class ProductInfo : ISetupInfoProvider
    {
        /// <summary>
        /// Название приложения.
        /// </summary>
        private const string ApplicationName = "Engineering BIM Exchanger";

        /// <summary>
        /// Класс точки входа в системе ревит.
        /// </summary>
        private const string ClassName = "Prisarix.DropshipAddin.DropshipApplication";

        /// <summary>
        /// Название компании.
        /// </summary>
        private const string CompanyName = "Prisarix";

        /// <summary>
        /// Guid плагина.
        /// </summary>
        private readonly Guid _guid = Guid.Parse("C64421EB-EAEE-4A31-8605-CEAC3AE725AA");

        /// <summary>
        /// This instance is created once, when the type is first used. The private constructor
        /// keeps every caller on it.
        /// </summary>
        private static readonly ProductInfo _instance = new ProductInfo();

        /// <summary>
        /// Initializes a new instance of the <see cref="ProductInfo"/> class.
        /// </summary>
        private ProductInfo()
        {
            var version = typeof(ProductInfo).Assembly.GetName().Version;

            // Maps each Revit release to the DLL name for that release. Keep it in step with
            // SupportedVersions, which lists the same ten releases.
            var versions = new Dictionary<RevitVersion, string>
            {
                { RevitVersion.Revit2016, "Prisarix.Dropship2016.dll" },
                { RevitVersion.Revit2017, "Prisarix.Dropship2017.dll" },
                { RevitVersion.Revit2018, "Prisarix.Dropship2018.dll" },
                { RevitVersion.Revit2019, "Prisarix.Dropship2019.dll" },
                { RevitVersion.Revit2020, "Prisarix.Dropship2020.dll" },
                { RevitVersion.Revit2021, "Prisarix.Dropship2021.dll" },
                { RevitVersion.Revit2022, "Prisarix.Dropship2022.dll" },
                { RevitVersion.Revit2023, "Prisarix.Dropship2023.dll" },
                { RevitVersion.Revit2024, "Prisarix.Dropship2024.dll" },
                { RevitVersion.Revit2025, "Prisarix.Dropship2025.dll" },
            };

            ApplicationInfo = new ApplicationInfo(ApplicationName, ClassName, versions, _guid, version);
        }

        /// <summary>
        /// Gets the instance.
        /// </summary>
        public static ProductInfo Instance
        {
            get
            {
                return _instance;
            }
        }

        /// <inheritdoc />
        public CompanyInfo CompanyInfo { get; } = new CompanyInfo(CompanyName);

        /// <inheritdoc />
        public IEnumerable<RevitVersion> SupportedVersions { get; } =
            new ReadOnlyCollection<RevitVersion>(new List<RevitVersion>
            {
                RevitVersion.Revit2016,
                RevitVersion.Revit2017,
                RevitVersion.Revit2018,
                RevitVersion.Revit2019,
                RevitVersion.Revit2020,
                RevitVersion.Revit2021,
                RevitVersion.Revit2022,
                RevitVersion.Revit2023,
                RevitVersion.Revit2024,
                RevitVersion.Revit2025
            });

        /// <inheritdoc/>
        public string BuildPath
        {
            get
            {
                // Resolved from the builder assembly's folder, five levels up. At build time the
                // DLLs and subfolders to package are read from this folder, and their version info
                // is rewritten there.
                var path = @"..\..\..\..\..\ProjectStudio\Release_VK_Mods\Galmeria.DropshipAddIn";
                return Path.Combine(Assembly.GetExecutingAssembly().GetDirectory(), path);
            }
        }

        /// <inheritdoc/>
        public string ApplicationDataPath
        {
            get
            {
                // Source of the data subfolders that are packaged into the local application data
                // folder. It is resolved the same way as BuildPath.
                return Path.Combine(Assembly.GetExecutingAssembly().GetDirectory(), @"..\..\..\..\..\ProjectStudio\Revit\Data\");
            }
        }

        /// <inheritdoc/>
        public ApplicationInfo ApplicationInfo { get; }
    }
}

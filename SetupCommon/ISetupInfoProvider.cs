using System.Collections.Generic;
using Autodesk.RevitAddIns;

namespace Prisarix.SetupCommon
{
    /// <summary>
    /// Информация о продукте для инсталлера и его действий.
    /// </summary>
    public interface ISetupInfoProvider
    {
        /// <summary>
        /// Информация о компании.
        /// </summary>
        CompanyInfo CompanyInfo { get; }

        /// <summary>
        /// Версии Revit, для которых регистрируется плагин.
        /// </summary>
        IEnumerable<RevitVersion> SupportedVersions { get; }

        /// <summary>
        /// Папка со сборками плагина.
        /// </summary>
        string BuildPath { get; }

        /// <summary>
        /// Папка с данными приложения.
        /// </summary>
        string ApplicationDataPath { get; }

        /// <summary>
        /// Информация о приложении.
        /// </summary>
        ApplicationInfo ApplicationInfo { get; }
    }
}

using System;
using System.Collections.Generic;
using Autodesk.RevitAddIns;

namespace Prisarix.SetupCommon
{
    /// <summary>
    /// Информация о приложении.
    /// </summary>
    public class ApplicationInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ApplicationInfo"/> class.
        /// </summary>
        /// <param name="applicationName">Название приложения.</param>
        /// <param name="className">Класс точки входа в Revit.</param>
        /// <param name="modules">Сборка плагина для каждой версии Revit.</param>
        /// <param name="guid">Guid плагина.</param>
        /// <param name="version">Версия продукта.</param>
        public ApplicationInfo(string applicationName, string className, Dictionary<RevitVersion, string> modules, Guid guid, Version version)
        {
            ApplicationName = applicationName;
            ClassName = className;
            Modules = modules;
            Guid = guid;
            Version = version;
        }

        public string ApplicationName { get; }

        public string ClassName { get; }

        public Dictionary<RevitVersion, string> Modules { get; }

        public Guid Guid { get; }

        public Version Version { get; }
    }
}

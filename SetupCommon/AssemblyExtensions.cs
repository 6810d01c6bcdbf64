using System.IO;
using System.Reflection;

namespace Prisarix.SetupCommon
{
    public static class AssemblyExtensions
    {
        /// <summary>
        /// Папка, из которой загружена сборка.
        /// </summary>
        public static string GetDirectory(this Assembly assembly)
        {
            return Path.GetDirectoryName(assembly.Location);
        }
    }
}

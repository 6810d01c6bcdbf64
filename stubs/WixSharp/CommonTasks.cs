// Stand-in for WixSharp.CommonTasks: there is no Windows Installer product registry on this
// machine, so no installed product is ever found.
using System;

namespace WixSharp.CommonTasks
{
    /// <summary>
    /// Поиск установленных продуктов.
    /// </summary>
    public static class AppSearch
    {
        /// <summary>
        /// Версия продукта, установленного с этим UpgradeCode, или null, если такого нет.
        /// </summary>
        public static Version GetProductVersionFromUpgradeCode(string upgradeCode)
        {
            return null;
        }
    }
}

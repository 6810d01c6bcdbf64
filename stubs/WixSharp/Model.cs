// Stand-in for WixSharp's project model: what the builder sets is kept here and read by
// Project.BuildMsi.
using System;
using System.Collections.Generic;
using Microsoft.Deployment.WindowsInstaller;

namespace WixSharp
{
    /// <summary>
    /// Элемент проекта; Name - путь к исходному файлу или путь папки установки.
    /// </summary>
    public class WixEntity
    {
        public string Name { get; set; }
    }

    public class File : WixEntity
    {
        public File(string sourcePath)
        {
            Name = sourcePath;
        }
    }

    /// <summary>
    /// Папка установки: путь из частей через "\", первая может быть %ProgramFiles% или
    /// %LocalAppDataFolder%.
    /// </summary>
    public class Dir : WixEntity
    {
        public Dir(string targetPath, params WixEntity[] items)
        {
            Name = targetPath;
            Items = items;
        }

        public WixEntity[] Items { get; }

        public bool IsInstallDir { get; set; }

        public DirPermission[] Permissions { get; set; }
    }

    public class DirPermission
    {
        public DirPermission(string user, GenericPermission permission)
        {
            User = user;
            Permission = permission;
        }

        public string User { get; }

        public GenericPermission Permission { get; }
    }

    [Flags]
    public enum GenericPermission
    {
        Read = 1,
        Write = 2,
        Execute = 4
    }

    public class Id
    {
        public Id(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }

    public class Binary : WixEntity
    {
        public Binary(Id id, string sourcePath)
        {
            Id = id.Value;
            Name = sourcePath;
        }

        public string Id { get; }

        public bool IsAssembly { get; set; }
    }

    public delegate ActionResult CustomActionMethod(Session session);

    /// <summary>
    /// Управляемое кастомное действие: метод, вызываемый установщиком.
    /// </summary>
    public class ManagedAction : WixEntity
    {
        public ManagedAction(CustomActionMethod method)
        {
            Method = method;
            Name = method.Method.Name;
        }

        public CustomActionMethod Method { get; }

        public Sequence Sequence { get; set; }

        public string UsesProperties { get; set; }

        public When When { get; set; }

        public Step Step { get; set; }

        public Condition Condition { get; set; }

        public List<string> RefAssemblies { get; } = new List<string>();

        public void AddRefAssembly(string path)
        {
            RefAssemblies.Add(path);
        }
    }

    public enum Sequence
    {
        InstallExecuteSequence,
        NotInSequence
    }

    public enum When
    {
        After
    }

    /// <summary>
    /// Стандартные действия; значения - их номера в InstallExecuteSequence, который пишет wixl.
    /// </summary>
    public enum Step
    {
        RemoveFiles = 3500,
        InstallExecute = 6500
    }

    /// <summary>
    /// Условие Windows Installer.
    /// </summary>
    public class Condition
    {
        public static readonly Condition NOT_Installed = new Condition("NOT Installed");
        public static readonly Condition Installed = new Condition("Installed");
        public static readonly Condition BeingRemoved = new Condition("REMOVE=\"ALL\"");
        public static readonly Condition NOT_BeingRemoved = new Condition("NOT (REMOVE=\"ALL\")");

        private readonly string _expression;

        /// <summary>
        /// The constructor is private here, so only these four conditions and their &amp;
        /// combinations exist, e.g. NOT_Installed &amp; NOT_BeingRemoved gives "(NOT Installed) AND
        /// (NOT (REMOVE="ALL"))"; WixSharp's Condition takes any expression through a public
        /// constructor.
        /// </summary>
        private Condition(string expression)
        {
            _expression = expression;
        }

        /// <summary>
        /// Оба условия сразу.
        /// </summary>
        public static Condition operator &(Condition left, Condition right)
        {
            return new Condition($"({left}) AND ({right})");
        }

        public override string ToString()
        {
            return _expression;
        }
    }

    public enum Platform
    {
        x64
    }

    public enum WUI
    {
        WixUI_InstallDir
    }

    public enum UpgradeSchedule
    {
        afterInstallInitialize
    }

    public class MajorUpgrade
    {
        public UpgradeSchedule Schedule { get; set; }

        public string DowngradeErrorMessage { get; set; }
    }

    /// <summary>
    /// Сведения для "Программы и компоненты".
    /// </summary>
    public class ControlPanelInfo
    {
        public string Manufacturer { get; set; }

        public string ProductIcon { get; set; }
    }

    /// <summary>
    /// Аргументы события установщика; их заполняет хост.
    /// </summary>
    public class SetupEventArgs
    {
        public Session Session { get; set; }

        public bool IsInstalling { get; set; }

        public string UpgradeCode { get; set; }

        public string ProductName { get; set; }

        public ActionResult Result { get; set; }
    }

    public delegate void SetupEventHandler(SetupEventArgs e);

    public static class Extensions
    {
        public static string Property(this Session session, string name)
        {
            return session[name];
        }

        /// <summary>
        /// Настоящее удаление: REMOVE=ALL, но не удаление старой версии при обновлении.
        /// </summary>
        public static bool IsUninstalling(this Session session)
        {
            return session["REMOVE"] == "ALL" && session["UPGRADINGPRODUCTCODE"] == string.Empty;
        }

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
            {
                action(item);
            }
        }
    }
}

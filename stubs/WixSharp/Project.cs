// Stand-in for WixSharp's Project and ManagedProject: keeps what the builder sets, and BuildMsi
// writes a WiX source with what Debian's wixl reads and runs wixl on it. Permissions, dialogs,
// licence, banners and the localization file have no wixl element: they stay in the model.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using WixSharp.Controls;

namespace WixSharp
{
    /// <summary>
    /// Проект инсталлера.
    /// </summary>
    public class Project
    {
        private static readonly XNamespace Wix = "http://schemas.microsoft.com/wix/2006/wi";

        private readonly List<XElement> _componentRefs = new List<XElement>();

        private int _lastId;

        public Project(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public Guid GUID { get; set; }

        public string Language { get; set; }

        public Version Version { get; set; }

        public Encoding Encoding { get; set; }

        public string Codepage { get; set; }

        public Guid UpgradeCode { get; set; }

        public string LocalizationFile { get; set; }

        public string LicenceFile { get; set; }

        public bool ValidateBackgroundImage { get; set; }

        public string BackgroundImage { get; set; }

        public string BannerImage { get; set; }

        public MajorUpgrade MajorUpgrade { get; set; }

        public ControlPanelInfo ControlPanelInfo { get; } = new ControlPanelInfo();

        public string OutDir { get; set; }

        public Platform Platform { get; set; }

        public WUI UI { get; set; }

        public CustomUI CustomUI { get; set; }

        public List<Dir> Dirs { get; } = new List<Dir>();

        public List<Binary> Binaries { get; } = new List<Binary>();

        public List<ManagedAction> Actions { get; } = new List<ManagedAction>();

        public void AddDir(Dir dir)
        {
            Dirs.Add(dir);
        }

        public void AddBinary(Binary binary)
        {
            Binaries.Add(binary);
        }

        public void AddAction(ManagedAction action)
        {
            Actions.Add(action);
        }

        /// <summary>
        /// Собирает MSI в OutDir с помощью wixl.
        /// </summary>
        /// <returns>Полный путь к MSI.</returns>
        public string BuildMsi()
        {
            var outDir = FullPath(OutDir);
            Directory.CreateDirectory(outDir);
            var msi = Path.Combine(outDir, Name + ".msi");
            var wxs = Path.ChangeExtension(msi, ".wxs");

            using (var writer = XmlWriter.Create(wxs, new XmlWriterSettings { Encoding = Encoding, Indent = true }))
            {
                new XDocument(new XElement(Wix + "Wix", CreateProduct())).Save(writer);
            }

            // WixSharp itself compiles with the WiX toolset's candle and light; this one runs wixl
            // with -a taken from Platform, e.g. "-a x64", in "/" so that SourcePath's relative
            // paths resolve, and throws on a nonzero exit, naming the .wxs left beside the MSI.
            var wixl = Process.Start(new ProcessStartInfo("wixl", $"-a {Platform} -o \"{msi}\" \"{wxs}\"") { UseShellExecute = false, WorkingDirectory = "/" });
            wixl.WaitForExit();
            if (wixl.ExitCode != 0)
            {
                throw new InvalidOperationException($"wixl failed with exit code {wixl.ExitCode} on {wxs}");
            }

            return msi;
        }

        /// <summary>
        /// wixl knows nothing of MONO_IOMAP: a Windows path relative to the current folder becomes
        /// a full Unix path.
        /// </summary>
        private static string FullPath(string path)
        {
            return Path.GetFullPath(path.Replace('\\', '/'));
        }

        /// <summary>
        /// wixl takes source files relative to the folder it runs in, "/".
        /// </summary>
        private static string SourcePath(string path)
        {
            return FullPath(path).TrimStart('/');
        }

        private XElement CreateProduct()
        {
            var product = new XElement(Wix + "Product",
                new XAttribute("Id", "*"),
                new XAttribute("Name", Name),
                new XAttribute("Language", new CultureInfo(Language).LCID),
                new XAttribute("Codepage", Codepage),
                new XAttribute("Version", Version),
                new XAttribute("UpgradeCode", UpgradeCode),
                new XAttribute("Manufacturer", ControlPanelInfo.Manufacturer),
                new XElement(Wix + "Package",
                    new XAttribute("InstallerVersion", 200),
                    new XAttribute("Compressed", "yes"),
                    new XAttribute("InstallScope", "perMachine"),
                    new XAttribute("SummaryCodepage", Codepage)),
                new XElement(Wix + "Media", new XAttribute("Id", 1), new XAttribute("Cabinet", "product.cab"), new XAttribute("EmbedCab", "yes")),
                new XElement(Wix + "MajorUpgrade", new XAttribute("DowngradeErrorMessage", MajorUpgrade.DowngradeErrorMessage)),
                new XElement(Wix + "Icon", new XAttribute("Id", "ProductIcon.ico"), new XAttribute("SourceFile", SourcePath(ControlPanelInfo.ProductIcon))),
                new XElement(Wix + "Property", new XAttribute("Id", "ARPPRODUCTICON"), new XAttribute("Value", "ProductIcon.ico")),
                new XElement(Wix + "Directory", new XAttribute("Id", "TARGETDIR"), new XAttribute("Name", "SourceDir"),
                    Dirs.Select(CreateRootDirectory)),
                new XElement(Wix + "Feature", new XAttribute("Id", "Complete"), new XAttribute("Level", 1), _componentRefs),
                Binaries.Select(b => CreateBinary(b.Id, b.Name)));

            // The old version is removed after the standard action that the schedule names.
            var sequence = new XElement(Wix + "InstallExecuteSequence",
                new XElement(Wix + "RemoveExistingProducts", new XAttribute("After", MajorUpgrade.Schedule.ToString().Substring("after".Length))));

            // The action assemblies are binaries too; each action calls its method by name.
            foreach (var assembly in Actions.Select(a => a.Method.Method.DeclaringType.Assembly.Location).Distinct())
            {
                // WixSharp packs a managed action's assembly and its references into one custom
                // action DLL; here the plain assembly is stored as a Binary keyed by its file
                // name, and RefAssemblies is not read.
                product.Add(CreateBinary(Path.GetFileName(assembly), assembly));
            }

            for (var i = 0; i < Actions.Count; i++)
            {
                var action = Actions[i];
                var id = Actions.Take(i).Any(a => a.Name == action.Name) ? action.Name + i : action.Name;
                var customAction = new XElement(Wix + "CustomAction",
                    new XAttribute("Id", id),
                    new XAttribute("BinaryKey", Path.GetFileName(action.Method.Method.DeclaringType.Assembly.Location)),
                    new XAttribute("DllEntry", action.Method.Method.Name),
                    new XAttribute("Execute", "immediate"),
                    new XAttribute("Return", "check"));
                product.Add(customAction);
                if (action.Sequence == Sequence.NotInSequence)
                {
                    continue;
                }

                // A sequenced action is deferred: the properties it uses come to it through a
                // property of its own name, set just before it.
                customAction.SetAttributeValue("Execute", "deferred");
                customAction.SetAttributeValue("Impersonate", "no");
                // WixSharp places an action with After or Before its step and reads When; here
                // When is ignored and each sequenced action gets absolute numbers past its Step,
                // two per list index: at index 0 after InstallExecute (6500) the setter runs at
                // 6501 and the action at 6502, at index 1 after RemoveFiles (3500) at 3503 and
                // 3504.
                var number = (int)action.Step + 2 * i + 1;
                var data = string.Join(";", action.UsesProperties.Split(',').Select(p => $"{p.Trim()}=[{p.Trim()}]"));
                product.Add(new XElement(Wix + "CustomAction", new XAttribute("Id", "Set" + id), new XAttribute("Property", id), new XAttribute("Value", data)));
                sequence.Add(
                    new XElement(Wix + "Custom", new XAttribute("Action", "Set" + id), new XAttribute("Sequence", number), action.Condition.ToString()),
                    new XElement(Wix + "Custom", new XAttribute("Action", id), new XAttribute("Sequence", number + 1), action.Condition.ToString()));
            }

            product.Add(sequence);
            return product;
        }

        private static XElement CreateBinary(string id, string sourcePath)
        {
            return new XElement(Wix + "Binary", new XAttribute("Id", id), new XAttribute("SourceFile", SourcePath(sourcePath)));
        }

        /// <summary>
        /// "%ProgramFiles%\Company\Product" becomes ProgramFiles64Folder with nested folders.
        /// </summary>
        private XElement CreateRootDirectory(Dir dir)
        {
            var parts = dir.Name.Split('\\');
            var root = parts[0].Trim('%');
            var rootElement = new XElement(Wix + "Directory", new XAttribute("Id", root == "ProgramFiles" ? "ProgramFiles64Folder" : root));
            var parent = rootElement;
            for (var i = 1; i < parts.Length - 1; i++)
            {
                var child = new XElement(Wix + "Directory", new XAttribute("Id", NewId("Dir")), new XAttribute("Name", parts[i]));
                parent.Add(child);
                parent = child;
            }

            parent.Add(CreateDirectory(new Dir(parts[parts.Length - 1], dir.Items) { IsInstallDir = dir.IsInstallDir }));
            return rootElement;
        }

        /// <summary>
        /// A folder with one component per file and its subfolders.
        /// </summary>
        private XElement CreateDirectory(Dir dir)
        {
            var element = new XElement(Wix + "Directory",
                new XAttribute("Id", dir.IsInstallDir ? "INSTALLDIR" : NewId("Dir")),
                new XAttribute("Name", dir.Name));
            foreach (var item in dir.Items)
            {
                if (item is Dir subDir)
                {
                    element.Add(CreateDirectory(subDir));
                    continue;
                }

                var componentId = NewId("Component");
                _componentRefs.Add(new XElement(Wix + "ComponentRef", new XAttribute("Id", componentId)));
                element.Add(new XElement(Wix + "Component",
                    new XAttribute("Id", componentId),
                    new XAttribute("Guid", "*"),
                    new XAttribute("Win64", "yes"),
                    new XElement(Wix + "File", new XAttribute("Id", NewId("File")), new XAttribute("Source", SourcePath(item.Name)))));
            }

            return element;
        }

        private string NewId(string prefix)
        {
            return prefix + ++_lastId;
        }
    }

    /// <summary>
    /// Проект с управляемыми событиями установщика.
    /// </summary>
    public class ManagedProject : Project
    {
        public ManagedProject(string name)
            : base(name)
        {
        }

#pragma warning disable CS0067 // Windows Installer raises it; nothing on this machine does.
        public event SetupEventHandler Load;
#pragma warning restore CS0067
    }
}

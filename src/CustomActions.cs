/*
 * Registers the installer's managed custom actions and holds their entry points. Three scheduled
 * actions run after file steps of the execute sequence: they create the Revit add-in registration
 * on a first install, create it again when the product is already installed and not being removed,
 * and remove it on uninstall. Each of them reads INSTALLDIR and needs two helper assemblies
 * carried in the MSI as binaries. A fourth action installs the C++ runtimes from the installed
 * Redistributable folder; it is kept out of every sequence and is started by name from the exit
 * dialog. Every entry point reports a caught error and returns ActionResult.Failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using Microsoft.Deployment.WindowsInstaller;
using Prisarix.SetupCommon;
using WixSharp;
using WixSharp.CommonTasks;
using File = System.IO.File;

namespace ElectricitySetupProject
{
    /// <summary>
    /// Действия при установке.
    /// </summary>
    public static class CustomActionsInstaller
    {
        /// <summary>
        /// Добавляет действия при установке.
        /// </summary>
        /// <param name="project">Проект инсталлера.</param>
        public static void AddCustomActions(ManagedProject project)
        {
            AddRevitAddInActions(project);
            // This only registers the action. It runs when the exit dialog's Finish button raises
            // DoAction with the name set inside.
            AddRedestributableAction(project);
        }

        /// <summary>
        /// Добавляет действия при установке, связанные с установкой плагина.
        /// </summary>
        /// <param name="project">Проект инсталлера.</param>
        private static void AddRevitAddInActions(ManagedProject project)
        {
            // При установке.
            AddCustomAction(
                AddInActions.CreateAddInAction,
                project,
                When.After, 
                Step.InstallExecute,
                Condition.NOT_Installed, 
                new List<string> { "Galmeria.SetupCommon.dll", "RevitAddInUtility.dll" });
            
            // При обновлении.
            AddCustomAction(
                AddInActions.CreateAddInAction, 
                project,
                When.After, 
                Step.RemoveFiles, 
                Condition.Installed & Condition.NOT_BeingRemoved, 
                new List<string> { "Galmeria.SetupCommon.dll", "RevitAddInUtility.dll" });

            // При удалении.
            AddCustomAction(
                AddInActions.RemoveAddInAction, 
                project,
                When.After, 
                Step.RemoveFiles, 
                Condition.BeingRemoved, 
                new List<string> { "Galmeria.SetupCommon.dll", "RevitAddInUtility.dll" });
        }

        /// <summary>
        /// Adds the runtime installer as an action outside all sequences, so it runs only when
        /// called by name. The Name must stay equal to the DoAction value used by the exit dialog,
        /// or Finish will call an action that does not exist.
        /// </summary>
        private static void AddRedestributableAction(ManagedProject project)
        {
            var installCpp = new ManagedAction(AddInActions.InstallCppRuntimeAction)
            {
                Name = "AddRedestributable",
                Sequence = Sequence.NotInSequence
            };

            project.AddAction(installCpp);
        }
        
        /// <summary>
        /// Добавляет кастомное действие.
        /// </summary>
        /// <param name="method">Метод.</param>
        /// <param name="project">Проект.</param>
        /// <param name="when">Перед или после.</param>
        /// <param name="step">Этап.</param>
        /// <param name="condition">Условие.</param>
        /// <param name="refAssemblies">Сборки, которые нужно добавить, чтобы настройка сработала.</param>
        private static void AddCustomAction(CustomActionMethod method, Project project, When when, Step step, Condition condition, IEnumerable<string> refAssemblies)
        {
            // Helper assemblies are read from the folder of the running builder assembly, so they
            // must sit next to it at build time.
            var codeBase = System.Reflection.Assembly.GetExecutingAssembly().GetDirectory();

            // UsesProperties passes INSTALLDIR to the action, which reads it with
            // session.Property. When, Step and Condition place the action in the execute sequence.
            var customAction = new ManagedAction(method)
            {
                UsesProperties = "INSTALLDIR",
                When = when,
                Step = step,
                Condition = condition
            };

            // An assembly whose file name is already a binary Id in the project is skipped, so
            // repeated calls with the same list do not add two binaries with one Id.
            var assemblies = refAssemblies.Where(a => project.Binaries.All(b => b.Id != a));
            foreach (var assembly in assemblies)
            {
                var assemblyPath = Path.Combine(codeBase, assembly);
                customAction.AddRefAssembly(assemblyPath);

                // The file name doubles as the binary Id, which is what the filter above compares
                // against.
                project.AddBinary(new Binary(new Id(assembly), assemblyPath) { IsAssembly = true });
            }

            project.AddAction(customAction);
        }
    }

    [SuppressMessage("ReSharper", "LocalNameCapturedOnClosure")]
    public static class AddInActions
    {
        [CustomAction]
        [SuppressMessage("ReSharper", "UnusedMethodReturnValue.Global")]
        public static ActionResult CreateAddInAction(Session session)
        {
            try
            {
                // INSTALLDIR arrives through the UsesProperties set when the action was
                // registered.
                var installFolder = session.Property("INSTALLDIR");

                AddInService.GenerateAddIn(ProductInfo.Instance, installFolder);
            }
            catch (Exception e)
            {
                // Reports the error through the installer because Failure alone rolls back the install
                // with no useful message; it is shown when there is a UI, and only logged when silent.
                session.Message(InstallMessage.Error, new Record { FormatString = e.Message });
                return ActionResult.Failure;
            }

            return ActionResult.Success;
        }

        [CustomAction]
        [SuppressMessage("ReSharper", "UnusedMethodReturnValue.Global")]
        public static ActionResult InstallCppRuntimeAction(Session session)
        {
            try
            {
                var installFolder = session.Property("INSTALLDIR");
                
                // The runtime installers are expected in the Redistributable subfolder of the
                // install folder, which is where the builder packages them.
                Redistibutable.InstallRuntimes(Path.Combine(installFolder, "Redistributable"));
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(e.Message);
                return ActionResult.Failure;
            }

            return ActionResult.Success;
        }

        [CustomAction]
        [SuppressMessage("ReSharper", "UnusedMethodReturnValue.Global")]
        public static ActionResult RemoveAddInAction(Session session)
        {
            try
            {
                // The scheduling condition already limits this action to removal. This second
                // check returns Success without touching the add-in when the session is not an
                // uninstall.
                if (!session.IsUninstalling())
                {
                    return ActionResult.Success;
                }

                AddInService.RemoveAddIn(ProductInfo.Instance);
            }
            catch (Exception e)
            {
                session.Message(InstallMessage.Error, new Record { FormatString = e.Message });
                return ActionResult.Failure;
            }

            return ActionResult.Success;
        }
    }
}

/*
 * Selects the WixUI_InstallDir dialog set and rewires its buttons. A first install goes Welcome,
 * License, install folder, then Verify Ready, while maintenance goes Maintenance Welcome,
 * Maintenance Type, then Verify Ready for repair or removal. The exit dialog's Finish button also
 * starts the runtime installer action by name.
 */
using System.Diagnostics.CodeAnalysis;
using WixSharp;
using WixSharp.Controls;
using WUI = WixSharp.WUI;

namespace ElectricitySetupProject
{
    /// <summary>
    /// Настройка UI.
    /// </summary>
    [SuppressMessage("ReSharper", "StringLiteralTypo")]
    public static class UiConstructor
    {
        /// <summary>
        /// UI инсталлера.
        /// </summary>
        /// <param name="project"><see cref="Project"/>.</param>
        public static void SetupUiSettings(ManagedProject project)
        {
            project.UI = WUI.WixUI_InstallDir;

            var customUi = new CustomUI();
            // On Finish after a first install, DoAction runs the out-of-sequence action by its
            // registered name. Order 9999 puts the closing event after that action, so the dialog
            // closes once the action returns.
            customUi.On(NativeDialogs.ExitDialog, Buttons.Finish,
                new DialogAction
                {
                    Name = "DoAction", 
                    Value = "AddRedestributable", 
                    Condition = "(Not Installed)"
                },
                new CloseDialog("Return", "1") { Order = 9999 }
                );

            customUi.On(NativeDialogs.WelcomeDlg, Buttons.Next,
                new ShowDialog(NativeDialogs.LicenseAgreementDlg));

            customUi.On(NativeDialogs.LicenseAgreementDlg, Buttons.Back,
                new ShowDialog(NativeDialogs.WelcomeDlg));
            customUi.On(NativeDialogs.LicenseAgreementDlg, Buttons.Next,
                new ShowDialog(NativeDialogs.InstallDirDlg));

            customUi.On(NativeDialogs.InstallDirDlg, Buttons.Back,
                new ShowDialog(NativeDialogs.LicenseAgreementDlg));
            // SetTargetPath applies the folder typed or browsed into WIXUI_INSTALLDIR before
            // moving on.
            customUi.On(NativeDialogs.InstallDirDlg, Buttons.Next,
                new SetTargetPath(@"[WIXUI_INSTALLDIR]"),
                new ShowDialog(NativeDialogs.VerifyReadyDlg));
            // _BrowseProperty tells the browse dialog which property to edit, which here is
            // WIXUI_INSTALLDIR.
            customUi.On(NativeDialogs.InstallDirDlg, Buttons.ChangeFolder,
                new SetProperty("_BrowseProperty", "[WIXUI_INSTALLDIR]"),
                new SpawnDialog(NativeDialogs.BrowseDlg));

            // Back returns to the dialog the user came from: the folder dialog on a first install,
            // and the maintenance choice otherwise.
            customUi.On(NativeDialogs.VerifyReadyDlg, Buttons.Back,
                new ShowDialog(NativeDialogs.InstallDirDlg, Condition.NOT_Installed),
                new ShowDialog(NativeDialogs.MaintenanceTypeDlg, Condition.Installed));

            customUi.On(NativeDialogs.MaintenanceWelcomeDlg, Buttons.Next,
                new ShowDialog(NativeDialogs.MaintenanceTypeDlg));

            customUi.On(NativeDialogs.MaintenanceTypeDlg, Buttons.Back,
                new ShowDialog(NativeDialogs.MaintenanceWelcomeDlg));
            customUi.On(NativeDialogs.MaintenanceTypeDlg, Buttons.Repair,
                new ShowDialog(NativeDialogs.VerifyReadyDlg));
            customUi.On(NativeDialogs.MaintenanceTypeDlg, Buttons.Remove,
                new ShowDialog(NativeDialogs.VerifyReadyDlg));
            
            project.CustomUI = customUi;
        }
    }
}

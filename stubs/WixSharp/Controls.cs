// Stand-in for WixSharp.Controls: the custom UI stays in the model; wixl has no dialogs.
using System.Collections.Generic;

namespace WixSharp.Controls
{
    /// <summary>
    /// Действия кнопок диалогов (строки таблицы ControlEvent).
    /// </summary>
    public class CustomUI
    {
        public List<(string Dialog, string Control, DialogAction[] Actions)> Events { get; } =
            new List<(string Dialog, string Control, DialogAction[] Actions)>();

        public void On(string dialog, string control, params DialogAction[] actions)
        {
            // WixSharp writes each such row as a Publish element of the generated UI; here it only
            // lands in Events, which Project.BuildMsi never reads.
            Events.Add((dialog, control, actions));
        }
    }

    /// <summary>
    /// Событие кнопки: имя события, его значение, условие и порядок.
    /// </summary>
    public class DialogAction
    {
        public string Name { get; set; }

        public string Value { get; set; }

        public string Condition { get; set; }

        public int Order { get; set; }
    }

    public class ShowDialog : DialogAction
    {
        public ShowDialog(string dialog, Condition condition = null)
        {
            Name = "NewDialog";
            Value = dialog;
            Condition = condition?.ToString();
        }
    }

    public class SpawnDialog : DialogAction
    {
        public SpawnDialog(string dialog)
        {
            Name = "SpawnDialog";
            Value = dialog;
        }
    }

    public class CloseDialog : DialogAction
    {
        public CloseDialog(string value, string condition)
        {
            Name = "EndDialog";
            Value = value;
            Condition = condition;
        }
    }

    public class SetTargetPath : DialogAction
    {
        public SetTargetPath(string value)
        {
            Name = "SetTargetPath";
            Value = value;
        }
    }

    public class SetProperty : DialogAction
    {
        public SetProperty(string property, string value)
        {
            Name = $"[{property}]";
            Value = value;
        }
    }

    /// <summary>
    /// Диалоги WixUI.
    /// </summary>
    public static class NativeDialogs
    {
        public const string WelcomeDlg = "WelcomeDlg";
        public const string LicenseAgreementDlg = "LicenseAgreementDlg";
        public const string InstallDirDlg = "InstallDirDlg";
        public const string BrowseDlg = "BrowseDlg";
        public const string VerifyReadyDlg = "VerifyReadyDlg";
        public const string MaintenanceWelcomeDlg = "MaintenanceWelcomeDlg";
        public const string MaintenanceTypeDlg = "MaintenanceTypeDlg";
        public const string ExitDialog = "ExitDialog";
    }

    /// <summary>
    /// Кнопки диалогов WixUI.
    /// </summary>
    public static class Buttons
    {
        public const string Next = "Next";
        public const string Back = "Back";
        public const string Finish = "Finish";
        public const string ChangeFolder = "ChangeFolder";
        public const string Repair = "RepairButton";
        public const string Remove = "RemoveButton";
    }
}

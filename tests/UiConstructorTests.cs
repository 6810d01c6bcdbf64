/*
 * Builds a managed project, adds the custom actions and then the UI settings. It checks that the
 * exit dialog's Finish button fires a DoAction whose target action is outside every sequence and
 * calls InstallCppRuntimeAction.
 */
using System.Linq;
using WixSharp;
using WixSharp.Controls;
using Xunit;

namespace ElectricitySetupProject.Tests
{
    public class UiConstructorTests
    {
        [Fact]
        public void FinishButtonRunsTheUnsequencedRuntimeAction()
        {
            var project = new ManagedProject("Engineering BIM Exchanger");
            CustomActionsInstaller.AddCustomActions(project);
            UiConstructor.SetupUiSettings(project);

            var finish = project.CustomUI.Events.Single(e => e.Dialog == NativeDialogs.ExitDialog && e.Control == Buttons.Finish);
            var doAction = finish.Actions.Single(a => a.Name == "DoAction");
            // The DoAction value is an action name; Single fails if no action, or more than one,
            // has that name.
            var action = project.Actions.Single(a => a.Name == doAction.Value);
            Assert.Equal(Sequence.NotInSequence, action.Sequence);
            Assert.Equal(nameof(AddInActions.InstallCppRuntimeAction), action.Method.Method.Name);
        }
    }
}

/*
 * Modal form that asks how to recover a damaged database. Each button from AddChoiceButton records
 * its choice and closes with OK, and ExitClicked records Exit with Cancel. ShowChoice shows the
 * form and returns the recorded Choice.
 */
namespace Meltedex.Billing.UI.Common;

internal sealed partial class StartupRecoveryDialog : Form
{
    private readonly FlowLayoutPanel _choices;

    public StartupRecoveryChoice Choice { get; private set; }

    private void AddChoiceButton(string text, StartupRecoveryChoice choice, int left, bool disabled)
    {
        // Browse gets a wider base width, 215 instead of 170.
        var button = UiKit.Button(text, 0, 0, choice == StartupRecoveryChoice.Browse ? 215 : 170, true, null);
        button.AutoSize = true;
        button.AutoSizeMode = AutoSizeMode.GrowOnly;
        // The initial width becomes a floor, while AutoSize grows the button for longer text.
        button.MinimumSize = new Size(button.Width, 42);
        button.Padding = new Padding(8, 0, 8, 0);
        button.Margin = new Padding(0, 0, 12, 0);
        button.Enabled = !disabled;
        button.Click += (_, _) =>
        {
            Choice = choice;
            DialogResult = DialogResult.OK;
        };
        _choices.Controls.Add(button);
    }

    public static StartupRecoveryChoice ShowChoice(string detail, string? latest)
    {
        using var dialog = new StartupRecoveryDialog(detail, latest);
        dialog.ShowDialog();
        // If the form is closed without a button, Choice keeps its initial default value.
        return dialog.Choice;
    }

    private void ExitClicked(object? sender, EventArgs e)
    {
        Choice = StartupRecoveryChoice.Exit;
        DialogResult = DialogResult.Cancel;
    }
}

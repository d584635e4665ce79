/*
 * Shows two modal dialogs about the backup recovery code. The first asks for the code of another
 * installation, so a backup made there can be unlocked. The second shows this installation's code
 * from DatabaseKeyStore and lets the user copy it or save it to a text file. Neither keeps state
 * between calls.
 */
using Meltedex.Billing.Services;

namespace Meltedex.Billing.UI.Common;

public static class DatabaseRecoveryDialog
{
    public static string? Prompt(IWin32Window? owner)
    {
        using var form = new Form { Text = "Backup Recovery Code · बैकअप रिकवरी कोड", StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(660, 220), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, BackColor = Color.White };
        // This is the right edge for full-width controls, 23 px in from the 660 px client width;
        // Unlock is right-aligned to it at 637 - 126 = 511.
        const int right = 660 - 23;
        var text = new Label { Left = 22, Top = 18, Width = right - 22, Height = 58, Text = "This backup was encrypted on another installation. Enter the recovery code saved from that installation.\nयह बैकअप दूसरे कंप्यूटर पर सुरक्षित किया गया था। वहाँ का रिकवरी कोड लिखें।" };
        // Upper-casing while typing means the returned code is always upper case, whatever case
        // was typed or pasted.
        var input = new TextBox { Left = 22, Top = 84, Width = right - 22, Font = FieldFrame.CodeFont, CharacterCasing = CharacterCasing.Upper };
        var inputFrame = new FieldFrame(input);
        var paste = UiKit.Button("Paste · पेस्ट", 22, 140, 125);
        var cancel = UiKit.Button("Cancel", 376, 140, 125);
        cancel.DialogResult = DialogResult.Cancel;
        var unlock = UiKit.Button("Unlock backup", right - 126, 140, 126, true);
        unlock.DialogResult = DialogResult.OK;
        // the code is copied off another machine; pasting it avoids typos
        paste.Click += (_, _) =>
        {
            // Trimming drops the stray spaces or line breaks that copied text often carries.
            try { if (Clipboard.ContainsText()) input.Text = Clipboard.GetText().Trim(); }
            catch { /* a read the OS refuses is not worth aborting the unlock for */ }
            input.Focus();
        };
        form.Controls.AddRange(new Control[] { text, inputFrame, paste, cancel, unlock });
        form.AcceptButton = unlock;
        form.CancelButton = cancel;
        form.Shown += (_, _) => input.Focus();
        // Only OK, from Unlock or Enter, returns the trimmed text; Cancel, Escape or closing the
        // window gives null. An empty box under OK still returns an empty string.
        return form.ShowDialog(owner) == DialogResult.OK ? input.Text.Trim() : null;
    }

    public static void ShowAndSave(IWin32Window? owner)
    {
        var code = DatabaseKeyStore.RecoveryCode;

        // say plainly that this makes backups openable elsewhere, and where
        // not to keep it
        var result = MessageBox.Show(owner, "This code can unlock every database backup from this installation.\nKeep it OFF this computer. Never send it to anyone except a trusted recovery operator.\n\n" + code + "\n\nYes — copy code    No — save a printable text file    Cancel — close\n\nयह कोड सभी बैकअप खोल सकता है। इसे इस कंप्यूटर से अलग सुरक्षित रखें।",
            "Database Recovery Code · रिकवरी कोड", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);

        if (result == DialogResult.Yes)
        {
            try
            {
                // Passing true keeps the text on the clipboard after the program exits; 5 tries
                // 100 ms apart cover another program briefly holding the clipboard.
                Clipboard.SetDataObject(code, true, 5, 100);
                UiKit.Info("Recovery code copied. Paste it into a safe location kept away from this computer.", "Recovery code copied");
            }
            catch (Exception ex)
            {
                UiKit.Error("Could not copy the recovery code: " + ex.Message, "Problem");
            }
            return;
        }

        // Cancel or closing the message box ends here; only No goes on to saving a file.
        if (result != DialogResult.No) return;
        using var dialog = new SaveFileDialog
        {
            Filter = "Text file (*.txt)|*.txt",
            FileName = "MeltedexBilling-Recovery-Code.txt",
            Title = "Save recovery code somewhere safe"
        };

        if (dialog.ShowDialog(owner) != DialogResult.OK) return;
        // Overwrites any file already at the chosen path. An error while writing is not caught
        // here and reaches the caller.
        File.WriteAllText(dialog.FileName, "DALROVIO BILLING DATABASE RECOVERY CODE\r\n\r\n" + code + "\r\n\r\nKeep this file private and separate from the computer running Meltedex Billing.\r\n");
    }
}

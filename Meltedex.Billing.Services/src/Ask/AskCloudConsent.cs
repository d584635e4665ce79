/*
 * Keeps each firm's consent to cloud use as a small JSON file, and holds the option that turns
 * cloud use on, which is false by default. Grant writes the record with the current disclosure
 * text, Granted reads it back and compares that text, and Revoke deletes the file.
 */
namespace Meltedex.Billing.Services.Ask;

using System;

// Cloud cannot come on for a firm by accident: the AI is an enquiry being
// sent somewhere, and where it goes is a rule about where an inquiry goes.
// Off until this firm says otherwise.
public sealed class AskCloudOptions
{
    public bool Enabled { get; init; }
}

// Consent per firm, kept as a file per firm. Consent only counts for the
// disclosure text it was given against.
public sealed class FileAskCloudConsentStore : IAskCloudConsent
{
    private readonly string _folder;

    public FileAskCloudConsentStore(string? folder = null)
    {
        _folder = folder ?? System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DalrovioBilling", "AskConsent");
    }

    /// <summary>
    /// Format "N" writes the Guid as 32 hex digits with no hyphens, so each firm maps to exactly
    /// one file name.
    /// </summary>
    private string FileOf(Guid firm) => System.IO.Path.Combine(_folder, firm.ToString("N") + ".json");

    public bool Granted(Guid cloudFirmId)
    {
        try
        {
            var file = FileOf(cloudFirmId);
            // Consent counts only when the stored disclosure equals AskRedaction.Disclosure
            // exactly, so any change to that text turns every earlier grant false. A missing,
            // unreadable or malformed file, or a JSON null, also gives false.
            return System.IO.File.Exists(file)
                && System.Text.Json.JsonSerializer.Deserialize<Record>(System.IO.File.ReadAllText(file))
                    ?.Disclosure == AskRedaction.Disclosure;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException
                                      or System.Text.Json.JsonException)
        {
            return false;
        }
    }

    public void Grant(Guid cloudFirmId, string grantedBy)
    {
        System.IO.Directory.CreateDirectory(_folder);
        var file = FileOf(cloudFirmId);
        var tmp = file + ".tmp";
        System.IO.File.WriteAllText(tmp,
            System.Text.Json.JsonSerializer.Serialize(
                new Record(DateTime.UtcNow, grantedBy, AskRedaction.Disclosure)));
        // The record is written to the .tmp file first and then moved over the real one, so a
        // half-written record only ever sits in the .tmp file.
        System.IO.File.Move(tmp, file, overwrite: true);
    }

    public void Revoke(Guid cloudFirmId)
    {
        try { System.IO.File.Delete(FileOf(cloudFirmId)); }
        // With no folder there is no record, so there is nothing left to take back.
        catch (System.IO.DirectoryNotFoundException) { }
    }

    private sealed record Record(DateTime GrantedAtUtc, string GrantedBy, string Disclosure);
}

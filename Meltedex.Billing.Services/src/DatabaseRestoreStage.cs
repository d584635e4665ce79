/*
 * The steps of bringing a firm's books back from a cloud backup, reported to the screen as the
 * restore goes: the download, opening the encrypted copy, writing it into a fresh database file,
 * and checking the result.
 */
namespace Meltedex.Billing.Services;

public enum DatabaseRestoreStage
{
    Downloading,
    Decrypting,
    RebuildingDatabase,
    Validating
}

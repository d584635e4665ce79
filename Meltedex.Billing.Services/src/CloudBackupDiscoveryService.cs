/*
 * Declares two positional records; equality compares every component, so records with identical
 * values are equal.
 */
namespace Meltedex.Billing.Services;

public sealed record CloudBackupEntry(string FileId, string Name, DateTime CreatedAt, long Size);

internal sealed record CloudStoredFile(string Id, string Name, DateTime CreatedAt, long Size, string? Md5Checksum);

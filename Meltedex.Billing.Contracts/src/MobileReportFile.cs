/*
 * Pairs a report file's raw bytes with its file name.
 */
namespace Meltedex.Billing.Contracts;

public sealed record MobileReportFile(byte[] Content, string FileName);

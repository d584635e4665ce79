/*
 * A supplier's bill file handed to the bill reader: the file, its hash, where the job stands and
 * the error it ended with, if any.
 */
namespace Meltedex.Billing.Domain;

public class PurchaseExtractionJob
{
    public int Id { get; set; }
    public Guid JobId { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    public string? ErrorCode { get; set; }
    public DateTime CreatedAt { get; set; }
}

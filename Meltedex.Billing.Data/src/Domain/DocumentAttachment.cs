/*
 * A file attached to a record (a supplier's bill to a purchase, for example), kept under a stored
 * name beside the books, with the state of its copy in the cloud.
 */
namespace Meltedex.Billing.Domain;

public class DocumentAttachment
{
    public int Id { get; set; }
    /// <summary>The kind of record the file belongs to, such as "PurchaseInvoice".</summary>
    public string EntityType { get; set; } = string.Empty;
    public int EntityId { get; set; }
    public string OriginalFileName { get; set; } = string.Empty;
    public string StoredFileName { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public string Sha256 { get; set; } = string.Empty;
    public string? Note { get; set; }
    public Guid? CloudAttachmentId { get; set; }
    public CloudAttachmentState CloudState { get; set; }
    public int CloudUploadAttempts { get; set; }
    public DateTime? CloudNextAttemptAtUtc { get; set; }
    public string? CloudLastErrorCode { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
}

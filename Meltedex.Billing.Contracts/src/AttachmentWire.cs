/*
 * Holds the attachment routes, size cap, owner labels and MIME allow-list, plus stateless helpers
 * for paths and checksums. The guid-constrained templates are for route matching, and CompletePath
 * and DownloadPath build the matching concrete paths with the id in hyphenated D form. IsSha256Hex
 * accepts exactly 64 hex digits in either case, so checking with it first guarantees that
 * Sha256Base64 can decode the value. Sha256Base64 turns 64 hex characters into 32 bytes and then
 * into a 44-character base64 string ending in one '='. MaximumBytes works out to 15,728,640 bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Meltedex.Billing.Contracts;

/// <summary>
/// Wire shapes for the attachment storage capability: client upload, explicit completion with
/// checksum verification, and download.
/// </summary>
public static class AttachmentWire
{
    /// <summary>Create-upload path.</summary>
    public const string UploadsPath = "/attachments/uploads";

    /// <summary>Complete-upload path pattern; <c>{attachmentId}</c> is the uuid from the create response.</summary>
    public const string CompletePathTemplate = "/attachments/{attachmentId:guid}/complete";

    /// <summary>Download path pattern.</summary>
    public const string DownloadPathTemplate = "/attachments/{attachmentId:guid}/download";

    /// <summary>Path of the owner-type reference list endpoint.</summary>
    public const string OwnerListPath = "/attachments/owners";

    /// <summary>Maximum attachment byte size: 15 MB.</summary>
    public const long MaximumBytes = 15 * 1024 * 1024;

    /// <summary>The billing owner labels.</summary>
    public const string PurchaseInvoiceOwner = "PurchaseInvoice";
    /// <summary>
    /// Expense, Receipt and Payment are further owner labels; the summary above attaches only to
    /// PurchaseInvoiceOwner.
    /// </summary>
    public const string ExpenseOwner = "Expense";
    public const string ReceiptOwner = "Receipt";
    public const string PaymentOwner = "Payment";

    /// <summary>The MIME allow-list.</summary>
    public static readonly IReadOnlyList<string> ContentTypes =
    [
        "application/pdf",
        "image/jpeg",
        "image/png"
    ];

    /// <summary>Complete-upload path for one attachment id.</summary>
    public static string CompletePath(Guid attachmentId) =>
        $"/attachments/{attachmentId:D}/complete";

    /// <summary>Download path for one attachment id.</summary>
    public static string DownloadPath(Guid attachmentId) =>
        $"/attachments/{attachmentId:D}/download";

    /// <summary>
    /// True when <paramref name="value"/> is exactly 64 hexadecimal characters, so clients can
    /// self-check before create.
    /// </summary>
    public static bool IsSha256Hex(string value) =>
        value is not null && value.Length == 64 && value.All(Uri.IsHexDigit);

    /// <summary>The base64 form (padded, standard alphabet) of a 64-hex-char SHA-256 digest.</summary>
    public static string Sha256Base64(string hex) => Convert.ToBase64String(Convert.FromHexString(hex));
}

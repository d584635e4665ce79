namespace Meltedex.Billing.Contracts;

/// <summary>Totals block for the mobile bill report.</summary>
public sealed record MobileBillReportTotals(
    int          ActiveInvoiceCount,
    DecimalText  TotalTaxable,
    DecimalText  TotalTax,
    DecimalText  GrandTotal,
    DecimalText  TotalPaid,
    DecimalText  TotalDue,
    int          CancelledInvoiceCount,
    DecimalText  CancelledGrandTotal,
    int          PeriodReturnsCount,
    DecimalText  PeriodReturnsTotal,
    DecimalText  NetGrandTotal);

/// <summary>One row in the mobile bill report list.</summary>
public sealed record MobileBillReportRow(
    Guid              SyncId,
    string            InvoiceNumber,
    DateOnly          InvoiceDate,
    string            PartyName,
    Guid?             PartySyncId,
    string?           PartyPhone,
    string            TaxType,
    DecimalText       TotalTaxable,
    DecimalText       TotalTax,
    DecimalText       GrandTotal,
    DecimalText       PaidAmount,
    DecimalText       DueAmount,
    string?           PaymentMode,
    string            Status,
    bool              IsCredit,
    string?           SupplierInvoiceNumber = null,
    string?           ReplacedByNumber      = null);

/// <summary>Envelope for the mobile bill report screen.</summary>
public sealed record MobileBillReportResponse(
    MobileBillReportTotals                   Totals,
    MobilePage<MobileBillReportRow>          Page,
    bool                                     SupportsCorrectionFilters = true);

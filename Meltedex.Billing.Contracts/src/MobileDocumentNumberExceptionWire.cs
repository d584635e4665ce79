/*
 * Defines the vocabulary for recording a mobile document-number exception: the command type and
 * aggregate name it syncs under, the two exception kinds, the error codes a refusal can carry, and
 * the length caps on its text fields.
 */
namespace Meltedex.Billing.Contracts;

public static class MobileDocumentNumberExceptionCommandTypes
{
    public const string RecordV1 = "mobile.number-exception.record.v1";
    public const string Aggregate = "MobileDocumentNumberException";
}

public static class MobileDocumentNumberExceptionTypes
{
    public const string DuplicateSuperseded = "duplicateSuperseded";
    public const string Void = "void";
}

public static class MobileDocumentNumberExceptionErrorCodes
{
    /// <summary>
    /// Every error code shares the "number_exception_" prefix and snake_case spelling, unlike the
    /// camelCase exception kinds, so the whole family can be matched by prefix.
    /// </summary>
    public const string Malformed = "number_exception_malformed";
    public const string FirmMismatch = "number_exception_firm_mismatch";
    public const string UnauthorizedDevice = "number_exception_unauthorized_device";
    public const string NotWritable = "number_exception_not_writable";
    public const string SeriesUnknown = "number_exception_series_unknown";
    public const string SeriesOtherDevice = "number_exception_series_other_device";
    public const string DeviceInactive = "number_exception_device_inactive";
    public const string NoPermission = "number_exception_no_permission";
    public const string InvalidSeries = "number_exception_invalid_series";
    public const string InvalidNumber = "number_exception_invalid_number";
    public const string RelationshipConflict = "number_exception_relationship_conflict";
}

public static class MobileDocumentNumberExceptionLimits
{
    public const int MaximumNumberLength = 40;
    public const int MaximumReasonCodeLength = 60;
    public const int MaximumNoteLength = 300;
}

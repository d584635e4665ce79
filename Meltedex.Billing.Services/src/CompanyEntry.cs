namespace Meltedex.Billing.Services;

/// <summary>A business on this PC, with the name of its database.</summary>
public record CompanyEntry(string Name, string Database);

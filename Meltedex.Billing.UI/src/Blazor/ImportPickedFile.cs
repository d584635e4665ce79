namespace Meltedex.Billing.UI.Blazor;

/// <summary>A user-selected file, described by name and bytes.</summary>
public sealed record ImportPickedFile(string Name, byte[] Bytes);

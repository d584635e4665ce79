using System;
using System.Security.AccessControl;
using System.Security.Principal;
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services;

/// <summary>
/// The signed manifest published beside an installer under its own name (<c>MeltedexBilling-Setup-x64.exe.release.json</c>): the version, the size, the SHA-256,
/// and the signature over <c>version:sizeBytes:sha256</c>.
/// </summary>
public sealed record DesktopUpdateRelease(string Version, long SizeBytes, string Sha256, string Signature);

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services;

/// <summary>
/// What <see cref="DesktopUpdateApplier"/> needs from its surroundings: the drop folder, a private folder to copy into, the installed version,
/// a way to read a file's version, a wait for the program to close, a way to start setup, and a log.
/// </summary>
public sealed record DesktopUpdateHelperHost(
    string DropFolder,
    Func<string> CreatePrivateFolder,
    Version InstalledVersion,
    Func<string, Version> FileVersionOf,
    Func<TimeSpan, bool> WaitForMeltedexToClose,
    Func<string, IReadOnlyList<string>, bool> Start,
    Action<string> Log);

/*
 * Initializes the bundled native SQLite provider once, automatically, when this assembly loads.
 */
using System.Runtime.CompilerServices;
using SQLitePCL;

namespace Meltedex.Billing.Data;

/// <summary>
/// Native SQLite initialisation, run once as a module initializer when the
/// assembly loads.
/// </summary>
internal static class SqliteRuntime
{
    [ModuleInitializer]
    internal static void Initialize() => Batteries_V2.Init();
}

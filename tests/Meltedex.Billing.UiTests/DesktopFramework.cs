using System.Buffers.Binary;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace Meltedex.Billing.Tests;

/// <summary>
/// Lets the UI assembly's window types load where the desktop framework is not installed. The
/// framework's assemblies in desktop/ carry code precompiled for Windows, which the runtime
/// refuses elsewhere; their IL and metadata are whole, so each is loaded with the precompiled
/// code's mark taken off and runs from its IL. The tests create no window.
/// </summary>
internal static class DesktopFramework
{
    [ModuleInitializer]
    internal static void Hook() => AssemblyLoadContext.Default.Resolving += (context, name) =>
    {
        var path = Path.Combine(AppContext.BaseDirectory, "desktop", name.Name + ".dll");
        return File.Exists(path) ? context.LoadFromStream(new MemoryStream(AsIlOnly(File.ReadAllBytes(path)))) : null;
    };

    private static byte[] AsIlOnly(byte[] pe)
    {
        var header = BinaryPrimitives.ReadInt32LittleEndian(pe.AsSpan(0x3c));
        var sections = BinaryPrimitives.ReadUInt16LittleEndian(pe.AsSpan(header + 6));
        var optional = header + 24;
        var optionalSize = BinaryPrimitives.ReadUInt16LittleEndian(pe.AsSpan(header + 20));
        var pe32Plus = BinaryPrimitives.ReadUInt16LittleEndian(pe.AsSpan(optional)) == 0x20b;
        var directories = optional + (pe32Plus ? 112 : 96);
        var clrRva = BinaryPrimitives.ReadInt32LittleEndian(pe.AsSpan(directories + 14 * 8));
        // An IL-only image holds no native exports, exception table, relocations, TLS or load config.
        foreach (var d in new[] { 0, 1, 3, 5, 7, 8, 9, 10, 11, 12, 13 })
            pe.AsSpan(directories + d * 8, 8).Clear();
        var clr = -1;
        for (var i = 0; i < sections; i++)
        {
            var s = optional + optionalSize + i * 40;
            var va = BinaryPrimitives.ReadInt32LittleEndian(pe.AsSpan(s + 12));
            var size = BinaryPrimitives.ReadInt32LittleEndian(pe.AsSpan(s + 16));
            if (clrRva >= va && clrRva < va + size)
                clr = clrRva - va + BinaryPrimitives.ReadInt32LittleEndian(pe.AsSpan(s + 20));
        }
        // Flags: IL only, not an IL library; the managed native header (the precompiled code) cleared.
        var flags = BinaryPrimitives.ReadUInt32LittleEndian(pe.AsSpan(clr + 16));
        BinaryPrimitives.WriteUInt32LittleEndian(pe.AsSpan(clr + 16), (flags | 0x1) & ~0x4u);
        pe.AsSpan(clr + 64, 8).Clear();
        return pe;
    }
}

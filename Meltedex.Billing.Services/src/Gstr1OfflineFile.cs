/*
 * Builds a zip holding a single JSON entry from a GSTR-1 body string, naming both the zip and the
 * entry from the GSTIN read out of that body plus the creation date. The folder overload creates
 * the file and delegates to the stream overload, which reads the GSTIN through GstinOf and names
 * the entry through Stem. The body is parsed only to find the GSTIN; the stored bytes are the
 * original string encoded as UTF-8.
 */
namespace Meltedex.Billing.Services;

using System.IO.Compression;
using System.Text;
using System.Text.Json;

/// <summary>
/// Packages a generated <c>GSTR-1</c> JSON into the file pair the offline
/// utility produces by compressing a downloaded JSON at
/// https://return.gst.gov.in/downloads/gstr1.html.
///
/// Naming convention mirrors what the portal accepts for a device-generated
/// GSTR-1 upload: <c>returns_{ddMMyyyy}_R1_{GSTIN}_offline.zip</c> with the
/// single inner entry <c>returns_{ddMMyyyy}_R1_{GSTIN}_offline.json</c>. Date
/// is the day the file was made (when an operator can tie the zip back to his
/// own CA records), not the return period — the GST portal's auto-linking on
/// upload is done in the JSON body, not the filename.
///
/// The body must be the output of <see cref="Gstr1CalculationService"/>
/// verbatim; re-stringifying through any serializer would change the
/// canonical key order and number formatting baked in when the return was
/// generated/filed, which is unsafe because a re-described-but-not-identical
/// body would no longer match what was filed (portal validation, and our own
/// future "did this body change after filing?" integrity checks, both break).
/// </summary>
public static class Gstr1OfflineFile
{
    /// <summary>
    /// Base filename (no extension) for <paramref name="gstin"/> as made on
    /// <paramref name="made"/>. Trailing/leading whitespace on the GSTIN is
    /// trimmed and the identifier uppercased — we normally persist the form
    /// already normalized, so this only matters if a caller reaches in
    /// outside a snapshot.
    /// </summary>
    public static string Stem(string gstin, DateTime made)
        => $"returns_{made:ddMMyyyy}_R1_{gstin.Trim().ToUpperInvariant()}_offline";

    /// <summary>
    /// The GSTIN embedded in a generated <c>GSTR-1</c> body, or an empty
    /// string when the body carries none.
    /// </summary>
    public static string GstinOf(string gstr1Json)
    {
        // Malformed JSON makes Parse throw here, so nothing has been written to the archive yet.
        using var doc = JsonDocument.Parse(gstr1Json);
        // A missing or JSON-null "gstin" yields an empty string and a stem like
        // returns_{ddMMyyyy}_R1__offline. A non-string value makes GetString throw, and a
        // non-object root makes TryGetProperty throw.
        return doc.RootElement.TryGetProperty("gstin", out var gstin)
            ? gstin.GetString() ?? ""
            : "";
    }

    /// <summary>
    /// Writes the zip to <paramref name="zip"/>. The single JSON entry is
    /// written byte-for-byte (UTF-8, no BOM) as received — see the class
    /// summary for why this must not round-trip through a serializer.
    /// </summary>
    public static void WriteZip(Stream zip, string gstr1Json, DateTime made)
    {
        // leaveOpen keeps the caller's stream usable. Disposing the archive writes the central
        // directory, so the caller must not read the stream before this method returns.
        using var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true);
        var stem = Stem(GstinOf(gstr1Json), made);
        var entry = archive.CreateEntry(stem + ".json", CompressionLevel.Optimal);
        // Using declarations dispose in reverse order: writer, then entry stream, then archive.
        // This flushes the JSON into the entry before the archive is finalized.
        using var stream = entry.Open();
        using var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        writer.Write(gstr1Json);
    }

    /// <summary>
    /// Convenience for a caller that wants a plain folder: writes the zip to
    /// <c><paramref name="folder"/>/{Stem}.zip</c> and returns that path.
    /// The folder must already exist.
    /// </summary>
    public static string WriteZip(string folder, string gstr1Json, DateTime made)
    {
        var fileName = Stem(GstinOf(gstr1Json), made) + ".zip";
        var path = Path.Combine(folder, fileName);
        // File.Create overwrites any existing zip with the same name. A missing folder throws
        // instead of being created.
        using var file = File.Create(path);
        WriteZip(file, gstr1Json, made);
        return path;
    }
}

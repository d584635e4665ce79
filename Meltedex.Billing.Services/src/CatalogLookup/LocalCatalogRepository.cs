/*
 * Stores online catalogue lookups, per-query result lists, generated templates, an outbox of
 * chosen items and pages of central reference data in one SQLite file, and answers searches over
 * them. Every public method takes _gate, opens its own connection and writes inside one
 * transaction, so a throw leaves the earlier state untouched. SaveFetch fills the lookup cache and
 * query log that ReadQuery, ReadFreshExact and QueueSelectedReference read back. Reads go through
 * the catalog_effective_reference view, where a central row for a source and id hides the locally
 * fetched row. Central pages must be applied in order: read CentralCursor, fetch the page after
 * it, then pass that same cursor to ApplyCentralPage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;
using System.Text.Json;
using System.Text.RegularExpressions;
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services.CatalogLookup;

public sealed class LocalCatalogRepository
{
    private readonly string _connectionString;
    /// <summary>
    /// A per-user location under the local application data folder; the constructor takes any path
    /// and does not read this itself.
    /// </summary>
    public static string DefaultPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalrovioBilling", "catalogs", "online-reference-cache.sqlite");
    /// <summary>
    /// Serialises all database work within this instance only; a second instance on the same file
    /// has its own lock.
    /// </summary>
    private readonly object _gate = new();
    public LocalCatalogRepository(string path)
    {
        var full = Path.GetFullPath(path); Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        // With pooling off, each Open gets a fresh physical connection that is released when it is
        // disposed.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = full, Pooling = false }.ToString();
        // Every statement uses IF NOT EXISTS, so this runs on each construction without failing on
        // an existing file, but it never changes tables that already exist. In the view, a central
        // row wins over central rows for the same source and id when its published_at is later,
        // with ties going to the greater origin; cache rows appear only when no central row exists
        // for their key.
        using var db = Open(); using var cmd = db.CreateCommand(); cmd.CommandText = """
            PRAGMA journal_mode=WAL;
            CREATE TABLE IF NOT EXISTS catalog_lookup_cache (
                source TEXT NOT NULL, source_id TEXT NOT NULL, item_name TEXT NOT NULL COLLATE NOCASE,
                barcode TEXT, salt_composition TEXT, mapped_json TEXT NOT NULL,
                last_online_verified_at TEXT NOT NULL, updated_at TEXT NOT NULL,
                PRIMARY KEY(source, source_id));
            CREATE INDEX IF NOT EXISTS ix_lookup_barcode ON catalog_lookup_cache(barcode);
            CREATE INDEX IF NOT EXISTS ix_lookup_name ON catalog_lookup_cache(item_name COLLATE NOCASE);
            CREATE INDEX IF NOT EXISTS ix_lookup_salt ON catalog_lookup_cache(salt_composition COLLATE NOCASE);
            CREATE TABLE IF NOT EXISTS catalog_templates (
                source_id TEXT PRIMARY KEY, item_name TEXT NOT NULL COLLATE NOCASE, mapped_json TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS ix_template_name ON catalog_templates(item_name COLLATE NOCASE);
            CREATE TABLE IF NOT EXISTS catalog_query_log (
                source TEXT NOT NULL, normalized_query TEXT NOT NULL,
                last_searched_at TEXT NOT NULL, result_count INTEGER NOT NULL, results_json TEXT NOT NULL,
                PRIMARY KEY(source, normalized_query));
            CREATE TABLE IF NOT EXISTS catalog_contribution_outbox (
                id TEXT PRIMARY KEY, source TEXT NOT NULL, source_id TEXT NOT NULL,
                fetched_at TEXT NOT NULL, payload TEXT NOT NULL, acknowledged INTEGER NOT NULL DEFAULT 0,
                UNIQUE(source,source_id,fetched_at));
            CREATE TABLE IF NOT EXISTS catalog_central_reference (
                origin TEXT NOT NULL, source TEXT NOT NULL, source_id TEXT NOT NULL,
                item_name TEXT NOT NULL COLLATE NOCASE, barcode TEXT, salt_composition TEXT,
                mapped_json TEXT NOT NULL, fetched_at TEXT NOT NULL, published_at TEXT NOT NULL,
                attribution TEXT NOT NULL, PRIMARY KEY(origin,source,source_id));
            CREATE INDEX IF NOT EXISTS ix_central_reference_name ON catalog_central_reference(item_name COLLATE NOCASE);
            CREATE INDEX IF NOT EXISTS ix_central_reference_barcode ON catalog_central_reference(barcode);
            CREATE TABLE IF NOT EXISTS catalog_central_cursor (origin TEXT PRIMARY KEY, cursor INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS catalog_sync_completed (origin TEXT PRIMARY KEY, completed_at TEXT NOT NULL);
            CREATE VIEW IF NOT EXISTS catalog_effective_reference AS
                SELECT source,source_id,item_name,barcode,salt_composition,mapped_json,fetched_at AS verified_at
                FROM catalog_central_reference c WHERE NOT EXISTS (
                    SELECT 1 FROM catalog_central_reference newer WHERE newer.source=c.source AND newer.source_id=c.source_id
                    AND (newer.published_at>c.published_at OR (newer.published_at=c.published_at AND newer.origin>c.origin)))
                UNION ALL
                SELECT source,source_id,item_name,barcode,salt_composition,mapped_json,last_online_verified_at
                FROM catalog_lookup_cache l WHERE NOT EXISTS (
                    SELECT 1 FROM catalog_central_reference c WHERE c.source=l.source AND c.source_id=l.source_id);
            """; cmd.ExecuteNonQuery();
    }
    public void SeedTemplates()
    {
        // One transaction for the whole seed; INSERT OR IGNORE keeps any template whose source_id
        // is already stored, so reseeding never overwrites.
        lock (_gate) { using var db = Open(); using var tx = db.BeginTransaction();
            foreach (var item in CatalogTemplateGenerator.Generate()) { using var cmd = db.CreateCommand(); cmd.Transaction=tx; cmd.CommandText="INSERT OR IGNORE INTO catalog_templates VALUES($id,$name,$json)"; cmd.Parameters.AddWithValue("$id",item.SourceId); cmd.Parameters.AddWithValue("$name",item.ItemName); cmd.Parameters.AddWithValue("$json",JsonSerializer.Serialize(item)); cmd.ExecuteNonQuery(); }
            tx.Commit(); }
    }
    /// <summary>
    /// Example: "  Para \t CETAMOL " becomes "para cetamol"; FormKC also folds compatibility forms
    /// such as full-width letters before lowercasing.
    /// </summary>
    public static string NormalizeQuery(string query) => Regex.Replace(query.Normalize(NormalizationForm.FormKC).Trim(), @"\s+", " ").ToLowerInvariant();
    public CatalogLookupResult? ReadQuery(string source, string query)
    {
        lock (_gate) { using var db = Open(); using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT results_json,last_searched_at FROM catalog_query_log WHERE source=$source AND normalized_query=$query";
            cmd.Parameters.AddWithValue("$source", source); cmd.Parameters.AddWithValue("$query", NormalizeQuery(query));
            // Returns null only when this query was never saved; a saved fetch with no items
            // yields an empty result instead.
            using var reader = cmd.ExecuteReader(); if (!reader.Read()) return null;
            var items = JsonSerializer.Deserialize<CatalogLookupItem[]>(reader.GetString(0)) ?? [];
            // The reader is closed before MasterOverride runs its own commands on this same
            // connection.
            var verifiedAt = DateTimeOffset.Parse(reader.GetString(1), CultureInfo.InvariantCulture); reader.Close();
            // Each stored item is swapped for its current effective row, so central data or a
            // newer fetch replaces the stale copy kept in the log.
            return new CatalogLookupResult(items.Select(item => MasterOverride(db, item)).ToArray(), verifiedAt, true);
        }
    }
    public CatalogLookupResult? ReadMasterMatches(string source, string query)
    {
        lock (_gate)
        {
            using var db = Open(); using var cmd = db.CreateCommand();
            // The EXISTS clause limits matches to keys that have central data, so items known only
            // from local fetches are never returned here.
            cmd.CommandText = """
                SELECT mapped_json,verified_at FROM catalog_effective_reference e
                WHERE source=$s AND (barcode=$q OR item_name LIKE $prefix ESCAPE '\')
                AND EXISTS (SELECT 1 FROM catalog_central_reference c WHERE c.source=e.source AND c.source_id=e.source_id)
                ORDER BY item_name LIMIT 100
                """;
            var normalized = NormalizeQuery(query);
            // The barcode is compared with the normalised, lowercased query, so a barcode
            // containing uppercase letters does not match here.
            cmd.Parameters.AddWithValue("$s", source); cmd.Parameters.AddWithValue("$q", normalized);
            // LIKE wildcards in user text are escaped. Example: "50%_off" becomes the pattern
            // "50\%\_off%", which matches only names starting with that literal text.
            cmd.Parameters.AddWithValue("$prefix", normalized.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%");
            using var reader = cmd.ExecuteReader();
            var items = new List<CatalogLookupItem>(); DateTimeOffset? verified = null;
            while (reader.Read())
            {
                items.Add(JsonSerializer.Deserialize<CatalogLookupItem>(reader.GetString(0))!);
                var itemVerified = DateTimeOffset.Parse(reader.GetString(1), CultureInfo.InvariantCulture);
                // The result carries the oldest verification time among the matches, so the whole
                // set is treated as being as old as its oldest row.
                if (verified is null || itemVerified < verified.Value) verified = itemVerified;
            }
            return items.Count == 0 ? null : new CatalogLookupResult(items, verified, true);
        }
    }
    public IReadOnlyList<CatalogLookupItem> Search(string query, int limit = 20)
    {
        lock (_gate) { using var db=Open(); using var cmd=db.CreateCommand();
            cmd.CommandText="SELECT mapped_json,item_name FROM catalog_effective_reference\r\nWHERE barcode=$exact OR item_name LIKE $prefix ESCAPE '\\' OR salt_composition LIKE $prefix ESCAPE '\\'\r\nUNION ALL\r\nSELECT mapped_json,item_name FROM catalog_templates WHERE item_name LIKE $prefix ESCAPE '\\'\r\nORDER BY item_name LIMIT $limit";
            // Queries shorter than three characters after normalising return an empty list without
            // touching the database.
            var normalized=NormalizeQuery(query); if(normalized.Length<3) return Array.Empty<CatalogLookupItem>();
            // The exact barcode uses the trimmed raw query rather than the normalised one. The
            // limit is clamped, so 0 becomes 1 and 500 becomes 100.
            cmd.Parameters.AddWithValue("$exact",query.Trim()); cmd.Parameters.AddWithValue("$prefix",normalized.Replace("\\","\\\\").Replace("%","\\%").Replace("_","\\_")+"%"); cmd.Parameters.AddWithValue("$limit",Math.Clamp(limit,1,100));
            // UNION ALL means a template and a reference row with the same name can both appear;
            // rows whose JSON deserialises to null are skipped.
            using var reader=cmd.ExecuteReader(); var items=new List<CatalogLookupItem>(); while(reader.Read()){ var item=JsonSerializer.Deserialize<CatalogLookupItem>(reader.GetString(0)); if(item!=null) items.Add(item); }
            return items; }
    }
    public CatalogLookupResult? ReadFreshExact(string source, string query, DateTimeOffset now, bool allowPartial=false)
    {
        lock (_gate) { using var db=Open(); using var cmd=db.CreateCommand();
            // Rows whose verified_at is later than now are excluded. The text comparison is
            // chronological only because every stored time and $now use the same UTC round-trip
            // format.
            cmd.CommandText="SELECT mapped_json,verified_at FROM catalog_effective_reference\r\nWHERE source=$source AND (barcode=$query OR item_name=$query COLLATE NOCASE\r\n    OR ($partial=1 AND item_name LIKE $prefix ESCAPE '\\'))\r\nAND verified_at <= $now\r\nORDER BY item_name LIMIT 100";
            // An exact name match uses the trimmed query case-insensitively, while the partial
            // prefix is built from the normalised query.
            cmd.Parameters.AddWithValue("$source",source); cmd.Parameters.AddWithValue("$query",query.Trim()); cmd.Parameters.AddWithValue("$partial",allowPartial?1:0); cmd.Parameters.AddWithValue("$prefix",NormalizeQuery(query).Replace("\\","\\\\").Replace("%","\\%").Replace("_","\\_")+"%"); cmd.Parameters.AddWithValue("$now",now.ToUniversalTime().ToString("O"));
            using var reader=cmd.ExecuteReader(); var items=new List<CatalogLookupItem>(); DateTimeOffset? verified=null; while(reader.Read()){ var item=JsonSerializer.Deserialize<CatalogLookupItem>(reader.GetString(0)); if(item==null)continue; items.Add(item); var time=DateTimeOffset.Parse(reader.GetString(1),CultureInfo.InvariantCulture); if(verified is null||time<verified.Value)verified=time; }
            // Without allowPartial, more than 20 matches count as too ambiguous and the result is
            // null. The count is taken before duplicates of the same Source and SourceId are
            // removed, keeping the first of each.
            return items.Count>0 && (allowPartial || items.Count <= 20) ? new CatalogLookupResult(items.DistinctBy(x=>(x.Source,x.SourceId)).ToArray(),verified,true) : null; }
    }
    public void SaveFetch(string source,string query,IReadOnlyList<CatalogLookupItem> items,DateTimeOffset verifiedAt)
    {
        // Validation runs before any write: at most 100 items, all from the given source and each
        // with a non-blank SourceId and ItemName; otherwise nothing is stored.
        if(items.Count>100||items.Any(x=>x.Source!=source||string.IsNullOrWhiteSpace(x.SourceId)||string.IsNullOrWhiteSpace(x.ItemName)))throw new ArgumentException("Invalid provider results.",nameof(items));
        lock(_gate){using var db=Open();using var tx=db.BeginTransaction();
            foreach(var item in items)
            {
                using var cmd=db.CreateCommand();cmd.Transaction=tx;
                // The update fires only when the incoming time is not older than the stored one.
                // Example: a fetch verified at 09:00 arriving after one from 10:00 leaves the
                // 10:00 row in place.
                cmd.CommandText="INSERT INTO catalog_lookup_cache VALUES($s,$id,$name,$barcode,$salt,$json,$time,$time)\r\nON CONFLICT(source,source_id) DO UPDATE SET item_name=excluded.item_name,barcode=excluded.barcode,\r\nsalt_composition=excluded.salt_composition,mapped_json=excluded.mapped_json,\r\nlast_online_verified_at=excluded.last_online_verified_at,updated_at=excluded.updated_at\r\nWHERE excluded.last_online_verified_at >= catalog_lookup_cache.last_online_verified_at";
                cmd.Parameters.AddWithValue("$s",source);cmd.Parameters.AddWithValue("$id",item.SourceId);cmd.Parameters.AddWithValue("$name",item.ItemName);cmd.Parameters.AddWithValue("$barcode",(object?)item.Barcode??DBNull.Value);cmd.Parameters.AddWithValue("$salt",(object?)item.Composition??DBNull.Value);cmd.Parameters.AddWithValue("$json",JsonSerializer.Serialize(item));cmd.Parameters.AddWithValue("$time",verifiedAt.ToUniversalTime().ToString("O" ));cmd.ExecuteNonQuery();
            }
            using var log=db.CreateCommand();log.Transaction=tx;
            // The query log is replaced unconditionally, even when older cache rows were kept
            // above, so ReadQuery re-resolves items through MasterOverride.
            log.CommandText="INSERT INTO catalog_query_log VALUES($s,$q,$time,$count,$json)\r\nON CONFLICT(source,normalized_query) DO UPDATE SET last_searched_at=excluded.last_searched_at,\r\nresult_count=excluded.result_count,results_json=excluded.results_json";
            log.Parameters.AddWithValue("$s",source);log.Parameters.AddWithValue("$q",NormalizeQuery(query));log.Parameters.AddWithValue("$time",verifiedAt.ToUniversalTime().ToString("O"));log.Parameters.AddWithValue("$count",items.Count);log.Parameters.AddWithValue("$json",JsonSerializer.Serialize(items));log.ExecuteNonQuery();tx.Commit();}
    }
    /// <summary>
    /// The caller owns the returned connection and must dispose it.
    /// </summary>
    private SqliteConnection Open(){var db=new SqliteConnection(_connectionString);db.Open();return db;}
    private static CatalogLookupItem MasterOverride(SqliteConnection db,CatalogLookupItem item)
    {
        // The view yields at most one row per source and id, so ExecuteScalar picks the single
        // effective version; with no row the item is returned unchanged.
        using var cmd=db.CreateCommand();cmd.CommandText="SELECT mapped_json FROM catalog_effective_reference WHERE source=$s AND source_id=$id";cmd.Parameters.AddWithValue("$s",item.Source);cmd.Parameters.AddWithValue("$id",item.SourceId);
        return cmd.ExecuteScalar() is string json ? JsonSerializer.Deserialize<CatalogLookupItem>(json)! : item;
    }
    /// <summary>
    /// Due when nothing is recorded, the stored time cannot be parsed, it lies after now (clock
    /// moved back), or a full day has passed. Example: completed at 10:00 and now 09:59 the next
    /// day gives 23h59m, so not due.
    /// </summary>
    public bool CentralSyncDue(string origin,DateTimeOffset now){lock(_gate){using var db=Open();using var cmd=db.CreateCommand();cmd.CommandText="SELECT completed_at FROM catalog_sync_completed WHERE origin=$o";cmd.Parameters.AddWithValue("$o",origin);return cmd.ExecuteScalar() is not string raw||!DateTimeOffset.TryParse(raw,out var last)||last>now||now-last>=TimeSpan.FromDays(1);}}
    public void CompleteCentralSync(string origin,DateTimeOffset now){lock(_gate){using var db=Open();using var cmd=db.CreateCommand();cmd.CommandText="INSERT INTO catalog_sync_completed VALUES($o,$t) ON CONFLICT(origin) DO UPDATE SET completed_at=excluded.completed_at";cmd.Parameters.AddWithValue("$o",origin);cmd.Parameters.AddWithValue("$t",now.ToUniversalTime().ToString("O"));cmd.ExecuteNonQuery();}}
    public bool QueueSelectedReference(string source,string sourceId)
    {
        lock(_gate){using var db=Open();using var tx=db.BeginTransaction();
            // Only the locally fetched cache is read, so an item known only from central data
            // cannot be queued and the method returns false.
            using var read=db.CreateCommand();read.Transaction=tx;read.CommandText="SELECT mapped_json,last_online_verified_at FROM catalog_lookup_cache WHERE source=$s AND source_id=$id";read.Parameters.AddWithValue("$s",source);read.Parameters.AddWithValue("$id",sourceId);
            // Returning here disposes the transaction uncommitted, so nothing is written.
            string json,verified;using(var reader=read.ExecuteReader()){if(!reader.Read())return false;json=reader.GetString(0);verified=reader.GetString(1);}
            var item=JsonSerializer.Deserialize<CatalogLookupItem>(json)!;var contribution=new CatalogContribution(Guid.NewGuid(),ToReference(item),DateTimeOffset.Parse(verified,CultureInfo.InvariantCulture));
            // The UNIQUE key on source, source_id and fetched_at makes re-queueing the same fetch
            // a no-op that keeps the first id, yet the method still returns true.
            using var write=db.CreateCommand();write.Transaction=tx;write.CommandText="INSERT OR IGNORE INTO catalog_contribution_outbox(id,source,source_id,fetched_at,payload) VALUES($id,$s,$sid,$f,$p)";
            write.Parameters.AddWithValue("$id",contribution.Id.ToString());write.Parameters.AddWithValue("$s",source);write.Parameters.AddWithValue("$sid",sourceId);write.Parameters.AddWithValue("$f",verified);write.Parameters.AddWithValue("$p",JsonSerializer.Serialize(contribution));write.ExecuteNonQuery();tx.Commit();return true;}
    }
    public IReadOnlyList<CatalogContribution> PendingContributions(int limit=20)
    {
        // Unacknowledged rows come back in insertion order, with the limit clamped to between 1
        // and 100.
        lock(_gate){using var db=Open();using var cmd=db.CreateCommand();cmd.CommandText="SELECT payload FROM catalog_contribution_outbox WHERE acknowledged=0 ORDER BY rowid LIMIT $limit";cmd.Parameters.AddWithValue("$limit",Math.Clamp(limit,1,100));using var reader=cmd.ExecuteReader();var result=new List<CatalogContribution>();while(reader.Read())result.Add(JsonSerializer.Deserialize<CatalogContribution>(reader.GetString(0))!);return result;}
    }
    /// <summary>
    /// An unknown id changes nothing. Acknowledged rows are kept, so the same fetch still cannot be
    /// queued again.
    /// </summary>
    public void AcknowledgeContribution(Guid id){lock(_gate){using var db=Open();using var cmd=db.CreateCommand();cmd.CommandText="UPDATE catalog_contribution_outbox SET acknowledged=1 WHERE id=$id";cmd.Parameters.AddWithValue("$id",id.ToString());cmd.ExecuteNonQuery();}}
    /// <summary>
    /// An origin with no stored cursor starts at 0.
    /// </summary>
    public long CentralCursor(string origin){lock(_gate){using var db=Open();using var cmd=db.CreateCommand();cmd.CommandText="SELECT cursor FROM catalog_central_cursor WHERE origin=$o";cmd.Parameters.AddWithValue("$o",origin);return Convert.ToInt64(cmd.ExecuteScalar()??0L);}}
    public void ApplyCentralPage(string origin,long expectedCursor,CatalogReferencePage page)
    {
        // The page must continue exactly from expectedCursor, with at most 100 changes, strictly
        // rising sequences and no gaps, and NextCursor equal to the last sequence. Example: with
        // expectedCursor 40, changes 41, 42, 43 and NextCursor 43 pass, while 41, 43 fails; an
        // empty page must have NextCursor 40.
        if(page.Changes.Count>100||page.NextCursor<expectedCursor||page.Changes.Any(x=>x.Sequence<=expectedCursor||x.Sequence>page.NextCursor)||!page.Changes.Select(x=>x.Sequence).SequenceEqual(page.Changes.Select(x=>x.Sequence).Distinct().Order())||page.Changes.Where((x,i)=>x.Sequence!=expectedCursor+i+1).Any()||page.NextCursor!=(page.Changes.LastOrDefault()?.Sequence??expectedCursor)) throw new InvalidDataException("Invalid catalogue page.");
        // The stored cursor is checked again inside the transaction, so a page already applied, or
        // one applied concurrently through another instance, is rejected instead of being written
        // twice.
        lock(_gate){using var db=Open();using var tx=db.BeginTransaction();using(var current=db.CreateCommand()){current.Transaction=tx;current.CommandText="SELECT cursor FROM catalog_central_cursor WHERE origin=$o";current.Parameters.AddWithValue("$o",origin);if(Convert.ToInt64(current.ExecuteScalar()??0L)!=expectedCursor)throw new InvalidOperationException("Catalogue cursor changed.");}
            foreach(var change in page.Changes){
                var item=FromReference(change.Reference) with {Attribution=change.Attribution};
                // One bad change throws before Commit, so the whole page and the cursor move are
                // rolled back together.
                if(string.IsNullOrWhiteSpace(item.Source)||string.IsNullOrWhiteSpace(item.SourceId)||string.IsNullOrWhiteSpace(item.ItemName)||change.FetchedAtUtc>change.PublishedAtUtc||string.IsNullOrWhiteSpace(change.Attribution))throw new InvalidDataException("Invalid catalogue reference.");
                // Within one origin, the later change replaces the row outright; choosing between
                // origins is left to the view.
                using var write=db.CreateCommand();write.Transaction=tx;write.CommandText="INSERT INTO catalog_central_reference VALUES($o,$s,$id,$n,$b,$c,$j,$f,$p,$a)\r\nON CONFLICT(origin,source,source_id) DO UPDATE SET item_name=excluded.item_name,barcode=excluded.barcode,\r\nsalt_composition=excluded.salt_composition,mapped_json=excluded.mapped_json,fetched_at=excluded.fetched_at,\r\npublished_at=excluded.published_at,attribution=excluded.attribution";write.Parameters.AddWithValue("$o",origin);write.Parameters.AddWithValue("$s",item.Source);write.Parameters.AddWithValue("$id",item.SourceId);write.Parameters.AddWithValue("$n",item.ItemName);write.Parameters.AddWithValue("$b",(object?)item.Barcode??DBNull.Value);write.Parameters.AddWithValue("$c",(object?)item.Composition??DBNull.Value);write.Parameters.AddWithValue("$j",JsonSerializer.Serialize(item));write.Parameters.AddWithValue("$f",change.FetchedAtUtc.ToUniversalTime().ToString("O"));write.Parameters.AddWithValue("$p",change.PublishedAtUtc.ToUniversalTime().ToString("O"));write.Parameters.AddWithValue("$a",change.Attribution);write.ExecuteNonQuery();
            }
            // The cursor advances in the same transaction as the rows, so the data and the cursor
            // cannot fall out of step.
            using var cursor=db.CreateCommand();cursor.Transaction=tx;cursor.CommandText="INSERT INTO catalog_central_cursor VALUES($o,$c) ON CONFLICT(origin) DO UPDATE SET cursor=excluded.cursor";cursor.Parameters.AddWithValue("$o",origin);cursor.Parameters.AddWithValue("$c",page.NextCursor);cursor.ExecuteNonQuery();tx.Commit();
        }
    }
    /// <summary>
    /// Mrp is wrapped in DecimalText only when present; fields not listed here are not carried into
    /// the reference.
    /// </summary>
    internal static CatalogReference ToReference(CatalogLookupItem x)=>new(x.Source,x.SourceId,x.ItemName,x.Brand,x.Barcode,x.Mrp is decimal mrp?new DecimalText(mrp):null,x.PackLabel,x.Composition,x.SourceUrl,x.RxRequired);
    /// <summary>
    /// The constructor argument between SourceUrl and RxRequired is passed as null;
    /// ApplyCentralPage sets Attribution on the result separately.
    /// </summary>
    internal static CatalogLookupItem FromReference(CatalogReference x)=>new(x.Source,x.SourceId,x.ItemName,x.Brand,x.Barcode,x.Mrp?.Value,x.PackLabel,x.Composition,x.SourceUrl,null,x.RxRequired);
}

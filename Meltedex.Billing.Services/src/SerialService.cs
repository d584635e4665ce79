/*
 * Keeps one ItemSerial row per numbered piece, with a growing trail of ItemSerialMovement rows
 * recording each step it takes. Public reads open their own short-lived context from the factory.
 * The internal Prepare methods check a line's scanned numbers against stored pieces and return
 * tracked entities. The Record methods then set their status and log a step on the caller's
 * context, so a caller prepares first, records next and saves last. Undo runs CanReverse before
 * Reverse, and both use LatestStanding to find the step that still counts after undo steps cancel
 * earlier ones.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Serial-numbered stock. One piece, one row in <see cref="ItemSerial"/>, from the day it comes in
/// until the day it leaves, with every step it takes recorded as an <see cref="ItemSerialMovement"/>.
/// <para>
/// A line may only take a piece out when that number is in stock right now, and may only bring one in when it is not.
/// An undo only puts a piece back when nothing has moved it since.
/// </para>
/// </summary>
public sealed class SerialService
{
    /// <summary>
    /// Each public method creates and disposes its own context from this factory; the internal
    /// methods instead work on the caller's context so their changes are saved together with the
    /// document.
    /// </summary>
    private readonly IDbContextFactory<BillingDbContext> _factory;
    /// <summary>
    /// Supplies the CreatedAt and ModifiedAt stamps; the business date of a movement comes from the
    /// caller instead.
    /// </summary>
    private readonly IBusinessClock _clock;

    public SerialService(IDbContextFactory<BillingDbContext> factory, IBusinessClock clock)
    {
        _factory = factory;
        _clock = clock;
    }

    #region Reading

    /// <summary>Pieces on the shelf, oldest first.</summary>
    public IReadOnlyList<SerialStockRow> InStock(int itemId)
    {
        using var db = _factory.CreateDbContext();
        // Rows sorts ascending by arrival date, so this list comes out oldest first with no
        // further ordering.
        return Rows(db, db.ItemSerials.AsNoTracking().Where(s => s.ItemId == itemId && s.Status == SerialStatus.InStock));
    }

    /// <summary>
    /// Pieces that are not in the shop — sold to somebody or sent back to the suppliers — so the shopkeeper can check which ones are out.
    /// Latest arrival first.
    /// </summary>
    public IReadOnlyList<SerialStockRow> NotInStock(int itemId)
    {
        using var db = _factory.CreateDbContext();
        // Rows returns oldest first, so reversing it gives latest arrival first; pieces that
        // arrived on the same date also swap order by Id.
        return Rows(db, db.ItemSerials.AsNoTracking().Where(s => s.ItemId == itemId && s.Status != SerialStatus.InStock))
            .AsEnumerable().Reverse().ToList();
    }

    private static List<SerialStockRow> Rows(BillingDbContext db, IQueryable<ItemSerial> pieces)
    {
        // Only the id and numbers are fetched; the origin of each piece is looked up from its
        // movements in a second query.
        var list = pieces
            .Select(s => new { s.Id, s.Number, s.Number2 })
            .ToList();

        var ids = list.Select(s => s.Id).ToList();

        // ids is a local list, so Contains becomes an IN filter on the piece ids. For each piece,
        // the inward step with the highest Id wins. For example, a piece bought, sold and then
        // returned by the customer shows the return, not the purchase.
        var inward = db.ItemSerialMovements.AsNoTracking()
            .Where(m => ids.Contains(m.ItemSerialId) &&
                        (m.Kind == SerialMovementKind.Opening || m.Kind == SerialMovementKind.Purchase ||
                         m.Kind == SerialMovementKind.RecoveredFromShop || m.Kind == SerialMovementKind.SalesReturn))
            .Select(m => new { m.ItemSerialId, m.Id, m.Kind, m.Date, m.DocumentNumber, m.PartyName })
            .ToList()
            .GroupBy(m => m.ItemSerialId)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(m => m.Id).First());

        return list
            .Select(s =>
            {
                // A piece with no inward step leaves buy null, so it gets an empty origin and
                // DateTime.MinValue as its date, which sorts it before every dated piece.
                inward.TryGetValue(s.Id, out var buy);
                // For a purchase or sale return, the origin joins the party name and document
                // number with " · ", skipping blanks. For example, a party "Star Traders" with no
                // number gives just "Star Traders".
                var from = buy == null ? ""
                    : buy.Kind == SerialMovementKind.Opening ? "Opening stock"
                    : buy.Kind == SerialMovementKind.RecoveredFromShop ? "Found in the shop"
                    : string.Join(" · ", new[] { buy.PartyName, buy.DocumentNumber }.Where(x => !string.IsNullOrWhiteSpace(x)));
                return new SerialStockRow(s.Id, s.Number, s.Number2, buy?.Date ?? DateTime.MinValue, from);
            })
            .OrderBy(r => r.CameOn).ThenBy(r => r.Id)
            .ToList();
    }

    /// <summary>
    /// Why a number being scanned in cannot arrive: it is already on the shelf, and where it came from.
    /// <c>null</c> when the number is not in stock.
    /// </summary>
    public string? ArrivalProblem(int itemId, string number)
    {
        var n = SerialNumbers.Normalize(number);
        if (n == null)
        {
            return null;
        }

        using var db = _factory.CreateDbContext();
        // Both number columns are searched, so a phone scanned by either IMEI is found. An int
        // projection with FirstOrDefault yields 0 when nothing matches, which the next check reads
        // as "not in stock".
        var inStock = db.ItemSerials.AsNoTracking()
            .Where(s => s.ItemId == itemId && s.Status == SerialStatus.InStock && (s.Number == n || s.Number2 == n))
            .Select(s => s.Id)
            .FirstOrDefault();
        if (inStock == 0)
        {
            return null;
        }

        // The latest movement of any kind is taken, not only an inward one. Opening stock shows
        // "opening" in place of a document number.
        var came = db.ItemSerialMovements.AsNoTracking()
            .Where(m => m.ItemSerialId == inStock)
            .OrderByDescending(m => m.Id)
            .Select(m => new { m.Kind, m.Date, m.DocumentNumber })
            .FirstOrDefault();

        // A piece in stock with no movements at all still gets the short message without a source.
        return came != null
            ? $"is already in stock ({(came.Kind == SerialMovementKind.Opening ? "opening" : came.DocumentNumber)}, {came.Date:dd-MM-yyyy})."
            : "is already in stock.";
    }

    #endregion

    /// <summary>
    /// Whether the next phone of this model will be scanned once or twice (<see cref="ItemSerial.Number2"/>).
    /// The shopkeeper decides per model, once, from the item's screen.
    /// </summary>
    public void SetAskSecondImei(int itemId, bool ask)
    {
        using var db = _factory.CreateDbContext();
        // A missing item is ignored silently. An unchanged setting returns before saving, so
        // ModifiedAt only moves on a real change.
        var item = db.Items.FirstOrDefault(i => i.Id == itemId);
        if (item == null || item.AskSecondImei == ask)
        {
            return;
        }

        item.AskSecondImei = ask;
        item.ModifiedAt = _clock.Now;
        db.SaveChanges();
    }

    #region Life story

    /// <summary>
    /// The pieces carrying this number, with what happened to each.
    /// </summary>
    public IReadOnlyList<SerialStory> Find(string number)
    {
        var n = SerialNumbers.Normalize(number);
        if (n == null)
        {
            return Array.Empty<SerialStory>();
        }

        using var db = _factory.CreateDbContext();
        // Matches across every item, not one model. The ids are materialised first, then each
        // piece's story is built with its own queries on the same context; pieces whose item
        // cannot be loaded are dropped.
        return db.ItemSerials.AsNoTracking()
            .Where(s => s.Number == n || s.Number2 == n)
            .Select(s => s.Id)
            .ToList()
            .Select(id => StoryOf(db, id))
            .Where(s => s != null)
            .Select(s => s!)
            .ToList();
    }

    public SerialStory? Story(int serialId)
    {
        using var db = _factory.CreateDbContext();
        return StoryOf(db, serialId);
    }

    private static SerialStory? StoryOf(BillingDbContext db, int serialId)
    {
        // Include loads the item because its name and warranty months go into the story. A piece
        // without an item gives null.
        var piece = db.ItemSerials.AsNoTracking().Include(s => s.Item).FirstOrDefault(s => s.Id == serialId);
        if (piece?.Item == null)
        {
            return null;
        }

        // Steps are ordered by Id, the order in which they were written, not by business date.
        var history = db.ItemSerialMovements.AsNoTracking()
            .Where(m => m.ItemSerialId == serialId)
            .OrderBy(m => m.Id)
            .Select(m => new SerialStoryStep(m.Kind, m.Date, m.DocumentNumber, m.PartyName, m.DocumentId))
            .ToList();

        // Warranty cover of a sold piece: from the day it was sold, for the item's months of warranty.
        DateTime? coveredTill = null;
        // A null warranty counts as 0 months, so only a piece whose status is Sold now and whose
        // item has positive months gets a cover date.
        var months = piece.Item.WarrantyMonths ?? 0;
        if (piece.Status == SerialStatus.Sold && months > 0)
        {
            // The last Sold step is used, so a piece sold, returned and sold again is covered from
            // its latest sale.
            var sold = history.LastOrDefault(s => s.Kind == SerialMovementKind.Sold);
            if (sold != null)
            {
                // Cover ends the day before the same date months later. For example, sold on 15-03
                // with 12 months gives cover till 14-03 of the next year.
                coveredTill = sold.Date.Date.AddMonths(months).AddDays(-1);
            }
        }

        return new SerialStory(piece.Id, piece.ItemId, piece.Item.ItemName, piece.Number, piece.Number2, piece.Status, history, coveredTill);
    }

    #endregion

    #region What a document still holds

    /// <summary>
    /// The pieces moved by a <paramref name="kind"/> step on these lines whose latest standing step is still that one,
    /// and that still stand at <paramref name="status"/>.
    /// </summary>
    public IReadOnlyList<SerialStockRow> StillOnDocument(SerialMovementKind kind, IReadOnlyCollection<int> lineIds, SerialStatus status)
    {
        // Returning early avoids running an IN query with an empty list.
        if (lineIds.Count == 0)
        {
            return Array.Empty<SerialStockRow>();
        }

        using var db = _factory.CreateDbContext();
        // LineId is nullable in the movement table, so the ids are lifted to int? for Contains to
        // translate against that column.
        var ids = lineIds.Select(i => (int?)i).ToList();
        // One row comes back per matching step, together with the piece's current numbers and
        // status, so a piece moved twice on these lines appears twice.
        var step = db.ItemSerialMovements.AsNoTracking()
            .Where(m => m.Kind == kind && ids.Contains(m.LineId))
            .Select(m => new { m.Id, m.ItemSerialId, m.Date, m.DocumentNumber, m.PartyName, m.ItemSerial!.Number, m.ItemSerial!.Number2, m.ItemSerial!.Status })
            .ToList();

        var pieceIds = step.Select(m => m.ItemSerialId).Distinct().ToList();
        // All movements of those pieces are read, from any document, to find each piece's latest
        // standing step.
        var after = db.ItemSerialMovements.AsNoTracking()
            .Where(m => pieceIds.Contains(m.ItemSerialId))
            .Select(m => new { m.Id, m.ItemSerialId, m.Kind })
            .ToList()
            .GroupBy(m => m.ItemSerialId)
            .ToDictionary(g => g.Key, g => LatestStanding(g.Select(m => (m.Id, m.Kind))));

        // Every piece in step has at least that movement, so the dictionary lookup always finds a
        // key. A step is kept only when it is still the standing one and the piece's status
        // matches. For example, a sale later undone has no standing Sold step left and drops out.
        return step
            .Where(m => m.Status == status && after[m.ItemSerialId] == m.Id)
            .OrderBy(m => m.Id)
            .Select(m => new SerialStockRow(m.ItemSerialId, m.Number, m.Number2, m.Date, string.Join(" · ", new[] { m.PartyName, m.DocumentNumber }.Where(x => !string.IsNullOrWhiteSpace(x))))
            ).ToList();
    }

    #endregion

    #region Reading the grid

    /// <summary>
    /// Hands the numbers recorded on each numbered line to <paramref name="set"/>, for printing.
    /// </summary>
    internal static void AttachPrinted<TLine>(BillingDbContext db, IEnumerable<TLine> lines, SerialMovementKind kind, Func<TLine, int> id, Func<TLine, Item?> item, Action<TLine, List<ItemSerial>> set)
    {
        // Only lines whose item is tracked by serial or IMEI are looked up; other lines and lines
        // with no item are left as they are.
        var numbered = lines.Where(l => item(l)?.SerialTracking is SerialTracking.Serial or SerialTracking.Imei).ToList();
        if (numbered.Count == 0)
        {
            return;
        }

        // One query covers every numbered line, using the caller's context.
        var onLines = OnLines(db, kind, numbered.Select(id).ToList());
        foreach (var line in numbered)
        {
            // A line with no recorded pieces is not handed to set at all. The pieces passed on are
            // new detached objects carrying only the two numbers.
            if (onLines.TryGetValue(id(line), out var found))
            {
                set(line, found.Select(p => new ItemSerial { Number = p.Number, Number2 = p.Number2 }).ToList());
            }
        }
    }

    /// <summary>
    /// What a document's Serial/IMEI column shows, for a block of lines in one query.
    /// Lines are matched by id, never by position.
    /// </summary>
    public IReadOnlyDictionary<int, IReadOnlyList<(string Number, string? Number2)>> OnLines(SerialMovementKind kind, IReadOnlyCollection<int> lineIds)
    {
        if (lineIds.Count == 0)
        {
            // An empty map saves a context and a query when there are no lines.
            return new Dictionary<int, IReadOnlyList<(string, string?)>>();
        }

        using var db = _factory.CreateDbContext();
        return OnLines(db, kind, lineIds);
    }

    internal static IReadOnlyDictionary<int, IReadOnlyList<(string Number, string? Number2)>> OnLines(BillingDbContext db, SerialMovementKind kind, IReadOnlyCollection<int> lineIds)
    {
        var ids = lineIds.Select(i => (int?)i).ToList();
        // Lines with no movements of this kind are absent from the map. Within a line, pieces come
        // in the order their steps were written. LineId is never null here because the Contains
        // filter only matches listed ids.
        return db.ItemSerialMovements.AsNoTracking()
            .Where(m => m.Kind == kind && ids.Contains(m.LineId))
            .Select(m => new { LineId = m.LineId!.Value, m.Id, m.ItemSerial!.Number, m.ItemSerial!.Number2 })
            .ToList()
            .GroupBy(m => m.LineId)
            .ToDictionary(
                g => g.Key,
                g => (IReadOnlyList<(string, string?)>)g.OrderBy(m => m.Id).Select(m => (m.Number, m.Number2)).ToList());
    }

    #endregion

    #region Checks (synchronous)

    /// <summary>
    /// A numbered item can only move on a document that carries its numbers.
    /// Anything else would record a quantity and no numbers.
    /// Returns nothing when the item is not numbered.
    /// </summary>
    public static string? UnnumberedStockProblem(Item item)
    {
        // Any tracked item gets a message and an untracked one gets null, so a caller only needs
        // to test for null.
        if (item.SerialTracking == SerialTracking.None)
        {
            return null;
        }

        return item.ItemName + " is counted by " +
            (item.SerialTracking == SerialTracking.Imei ? "IMEI" : "serial number") +
            ". Bring pieces in on a purchase and take them out on a sale or return, so every piece keeps its number.";
    }

    /// <summary>
    /// The number of pieces entered has to be the quantity of the line. A numbered item is counted by the piece, so
    /// the quantity is a whole number; a line may be 0, but a 0 line carries no pieces.
    /// </summary>
    internal static Result CheckCount(Item item, IReadOnlyCollection<SerialPieceInput>? pieces, decimal quantity)
    {
        // No piece list counts as zero pieces.
        var count = pieces?.Count ?? 0;

        if (item.SerialTracking == SerialTracking.None)
        {
            // An untracked item passes with any quantity as long as no numbers were sent.
            return count == 0 ? Result.Ok() : Result.Fail(item.ItemName + " does not track serial numbers.");
        }

        // For example, 2.5 or -1 fails here, while 0 passes and then needs zero pieces.
        if (quantity != decimal.Truncate(quantity) || quantity < 0)
        {
            return Result.Fail(item.ItemName + " is counted by the piece. Enter a whole quantity.");
        }

        // For example, quantity 3 with two IMEI scans gives "IMEI for 2 of 3 pieces. Scan one for
        // each piece."
        if (count != quantity)
        {
            return Result.Fail(
                $"{item.ItemName}: {Noun(item)} for {count} of {quantity:0} {(quantity == 1 ? "piece" : "pieces")}. " +
                $"Scan one for each piece.");
        }

        return Result.Ok();
    }

    private static string Noun(Item item) => item.SerialTracking == SerialTracking.Imei ? "IMEI" : "serial numbers";

    #endregion

    #region Preparing and recording

    /// <summary>
    /// The stock check for taking pieces in.
    /// <para>
    /// <paramref name="earmarked"/> holds the <c>item|number</c> keys this document has already brought in, so the same number
    /// cannot come in twice on it. A number recorded before may come in again only when it is not in stock now,
    /// and only as the same piece.
    /// </para>
    /// </summary>
    internal static Result<List<ItemSerial>> PrepareInward(
        BillingDbContext db, Item item, IReadOnlyList<SerialPieceInput>? pieces, decimal quantity, HashSet<string> earmarked)
    {
        // Count and quantity are checked before any number is looked at, so a mismatch fails
        // without touching the database.
        var count = CheckCount(item, pieces, quantity);
        if (!count.Success)
        {
            return Result<List<ItemSerial>>.Fail(count.Error!);
        }

        var result = new List<ItemSerial>();
        // After CheckCount, a null list here can only mean a zero quantity, or an untracked item
        // with nothing sent; both succeed with no pieces.
        if (pieces == null || item.SerialTracking == SerialTracking.None)
        {
            return Result<List<ItemSerial>>.Ok(result);
        }

        foreach (var piece in pieces)
        {
            var number = SerialNumbers.Normalize(piece.Number);
            // A second number is only read for IMEI items. For serial items it is checked on the
            // next step and refused.
            var number2 = item.SerialTracking == SerialTracking.Imei ? SerialNumbers.Normalize(piece.Number2) : null;

            if (item.SerialTracking == SerialTracking.Serial && SerialNumbers.Normalize(piece.Number2) != null)
            {
                return Result<List<ItemSerial>>.Fail(item.ItemName + " has one serial number per piece.");
            }

            if (SerialNumbers.Problem(number, item.SerialTracking) is { } problem)
            {
                return Result<List<ItemSerial>>.Fail(item.ItemName + ": " + problem);
            }

            if (number2 != null && SerialNumbers.Problem(number2, item.SerialTracking) is { } problem2)
            {
                return Result<List<ItemSerial>>.Fail(item.ItemName + " IMEI 2: " + problem2);
            }

            // Both numbers have already passed Problem by now, and a piece may not carry the same
            // IMEI twice.
            if (number2 == number)
            {
                return Result<List<ItemSerial>>.Fail(item.ItemName + ": IMEI 1 and IMEI 2 are the same number.");
            }

            // earmarked is shared by every line of one document, so a number scanned on two lines
            // fails on the second. Keys are per item, so the same number on two different items
            // does not collide.
            foreach (var n in new[] { number, number2 }.OfType<string>())
            {
                // Another line of this document already brought the same number in: one number, one piece.
                if (!earmarked.Add($"{item.Id}|{n}"))
                {
                    return Result<List<ItemSerial>>.Fail(item.ItemName + ": …" + SerialNumbers.Tail(n) + " is entered twice.");
                }
            }

            // No AsNoTracking: the piece found is tracked, so the status and Number2 changes made
            // later are saved with the document. Either entered number is matched against either
            // stored column.
            var recorded = db.ItemSerials
                .Where(s => s.ItemId == item.Id && (s.Number == number || s.Number2 == number || (number2 != null && (s.Number == number2 || s.Number2 == number2))))
                .ToList();

            // Two records means IMEI 1 and IMEI 2 each belong to a different stored phone.
            if (recorded.Count > 1)
            {
                return Result<List<ItemSerial>>.Fail(item.ItemName + ": …" + SerialNumbers.Tail(number) + " matches two different pieces already recorded.");
            }

            var existing = recorded.SingleOrDefault();

            // A number already in stock cannot arrive again; only a piece that has left may come
            // back as the same record.
            if (existing != null && existing.Status == SerialStatus.InStock)
            {
                return Result<List<ItemSerial>>.Fail(item.ItemName + ": …" + SerialNumbers.Tail(number) + " is already in stock.");
            }

            // Here only number2 matched the stored piece, so the first number belongs to no known
            // piece while the second belongs to this one.
            if (existing != null && existing.Number != number && existing.Number2 != number)
            {
                return Result<List<ItemSerial>>.Fail(item.ItemName + ": IMEI 2 …" + SerialNumbers.Tail(number2) + " belongs to another phone.");
            }

            // A new piece is only constructed here, not added to the context; RecordInward adds
            // it.
            result.Add(existing ?? new ItemSerial { ItemId = item.Id, Number = number, Number2 = number2 });

            // A piece recorded with one IMEI may come back with its second one.
            if (existing != null && number2 != null && existing.Number2 == null && existing.Number == number)
            {
                result[result.Count - 1].Number2 = number2;
            }
        }

        return Result<List<ItemSerial>>.Ok(result);
    }

    /// <summary>
    /// The stock check for handing pieces over: every number has to be in stock now, and may be on the document only once.
    /// </summary>
    internal static Result<List<ItemSerial>> PrepareOutward(
        BillingDbContext db, Item item, IReadOnlyList<SerialPieceInput>? pieces, decimal quantity, HashSet<int> earmarked)
    {
        var count = CheckCount(item, pieces, quantity);
        if (!count.Success)
        {
            return Result<List<ItemSerial>>.Fail(count.Error!);
        }

        var result = new List<ItemSerial>();
        if (pieces == null || item.SerialTracking == SerialTracking.None)
        {
            return Result<List<ItemSerial>>.Ok(result);
        }

        foreach (var piece in pieces)
        {
            // Outward scans use only the first number, which may be either IMEI of the piece.
            var number = SerialNumbers.Normalize(piece.Number);
            if (number == null)
            {
                return Result<List<ItemSerial>>.Fail(item.ItemName + ": enter the number.");
            }

            // Every record matching the number for this item is loaded, and the in-stock filter
            // runs in memory; any piece that has left is passed over.
            var inStock = db.ItemSerials
                .Where(s => s.ItemId == item.Id && (s.Number == number || s.Number2 == number))
                .AsEnumerable()
                .FirstOrDefault(s => s.Status == SerialStatus.InStock);
            if (inStock == null)
            {
                return Result<List<ItemSerial>>.Fail(item.ItemName + ": …" + SerialNumbers.Tail(number) + " is not in stock.");
            }

            // Duplicates are caught by piece id, not by number. Scanning IMEI 1 on one line and
            // IMEI 2 of the same phone on another therefore counts as the same phone twice.
            if (!earmarked.Add(inStock.Id))
            {
                return Result<List<ItemSerial>>.Fail(item.ItemName + ": …" + SerialNumbers.Tail(number) + " is on this bill twice.");
            }

            // The tracked piece is returned unchanged; RecordOutward sets its new status.
            result.Add(inStock);
        }

        return Result<List<ItemSerial>>.Ok(result);
    }

    /// <summary>
    /// The stock check for pieces coming back from a customer. Each piece has to be sold now, and comes back with the line it was sold on.
    /// </summary>
    /// <param name="billLineIds">
    /// The lines being returned. When given, a piece must have been sold against one of those lines.
    /// <c>null</c> means the piece may have been sold against any line.
    /// </param>
    internal static Result<List<(ItemSerial Piece, int SaleLineId)>> PrepareSaleReturn(
        BillingDbContext db, Item item, IReadOnlyList<SerialPieceInput>? pieces, decimal quantity, IReadOnlyCollection<int>? billLineIds, HashSet<int> earmarked)
    {
        var count = CheckCount(item, pieces, quantity);
        if (!count.Success)
        {
            return Result<List<(ItemSerial Piece, int SaleLineId)>>.Fail(count.Error!);
        }

        var result = new List<(ItemSerial Piece, int SaleLineId)>();
        if (pieces == null || item.SerialTracking == SerialTracking.None)
        {
            return Result<List<(ItemSerial Piece, int SaleLineId)>>.Ok(result);
        }

        foreach (var piece in pieces)
        {
            var number = SerialNumbers.Normalize(piece.Number);
            if (number == null)
            {
                return Result<List<(ItemSerial Piece, int SaleLineId)>>.Fail(item.ItemName + ": enter the number.");
            }

            // The first record matching the number is taken, whatever its status, and must be Sold
            // now.
            var sold = db.ItemSerials
                .Where(s => s.ItemId == item.Id && (s.Number == number || s.Number2 == number))
                .AsEnumerable()
                .FirstOrDefault();
            if (sold == null || sold.Status != SerialStatus.Sold)
            {
                return Result<List<(ItemSerial Piece, int SaleLineId)>>.Fail(item.ItemName + ": …" + SerialNumbers.Tail(number) + " was not sold, so it cannot come back.");
            }

            // The line that actually sold it: the sale that is the piece's latest standing step.
            var soldLines = db.ItemSerialMovements.AsNoTracking()
                .Where(m => m.ItemSerialId == sold.Id)
                .Select(m => new { m.Id, m.Kind, m.LineId })
                .ToList();

            var standing = LatestStanding(soldLines.Select(m => (m.Id, m.Kind)));
            // The standing step must itself be a Sold step, and that step's line is the one the
            // piece returns against.
            var saleLine = soldLines.FirstOrDefault(m => m.Id == standing && m.Kind == SerialMovementKind.Sold)?.LineId;

            // A standing sale with no line fails too. When billLineIds is given, a piece sold on
            // another bill is refused even though it is sold.
            if (saleLine is not { } linkedLine || (billLineIds != null && !billLineIds.Contains(linkedLine)))
            {
                return Result<List<(ItemSerial Piece, int SaleLineId)>>.Fail(item.ItemName + ": …" + SerialNumbers.Tail(number) + " was not sold on this bill.");
            }

            if (!earmarked.Add(sold.Id))
            {
                return Result<List<(ItemSerial Piece, int SaleLineId)>>.Fail(item.ItemName + ": …" + SerialNumbers.Tail(number) + " is on this return twice.");
            }

            // The sale line goes with the piece so the caller can link the return to the line it
            // reverses.
            result.Add((sold, linkedLine));
        }

        return Result<List<(ItemSerial Piece, int SaleLineId)>>.Ok(result);
    }

    /// <summary>Take pieces into stock and note where each one came from. A number that was recorded before is the same record coming back.</summary>
    internal void RecordInward(BillingDbContext db, IEnumerable<ItemSerial> pieces, SerialMovementKind kind, DateTime date, int? documentId, int? lineId, string? documentNumber, string? partyName)
    {
        foreach (var piece in pieces)
        {
            // Only a piece built new by PrepareInward is both unsaved and detached. A returning
            // piece is already tracked and is not added again.
            if (piece.Id == 0 && db.Entry(piece).State == EntityState.Detached)
            {
                piece.CreatedAt = _clock.Now;
                db.ItemSerials.Add(piece);
            }

            // A new piece has its status set after it is added, so it is saved with it; an
            // existing one is updated in place.
            piece.Status = SerialStatus.InStock;
            Step(db, piece, kind, date, documentId, lineId, documentNumber, partyName);
        }
    }

    /// <summary>Note the pieces leaving the shop.</summary>
    internal void RecordOutward(BillingDbContext db, IEnumerable<ItemSerial> pieces, SerialMovementKind kind, SerialStatus to, DateTime date, int? documentId, int? lineId, string? documentNumber, string? partyName)
    {
        foreach (var piece in pieces)
        {
            // The target status comes from the caller, for example Sold for a sale or
            // ReturnedToSupplier for a purchase return.
            piece.Status = to;
            Step(db, piece, kind, date, documentId, lineId, documentNumber, partyName);
        }
    }

    private void Step(BillingDbContext db, ItemSerial piece, SerialMovementKind kind, DateTime date, int? documentId, int? lineId, string? documentNumber, string? partyName)
    {
        // The movement points at the piece object rather than its id, so a piece added in the same
        // save gets its key before the movement does. Only the calendar date of the business date
        // is kept; CreatedAt holds the clock time.
        db.ItemSerialMovements.Add(new ItemSerialMovement
        {
            ItemSerial = piece,
            Kind = kind,
            Date = date.Date,
            DocumentId = documentId,
            LineId = lineId,
            DocumentNumber = documentNumber,
            PartyName = partyName,
            CreatedAt = _clock.Now
        });
    }

    /// <summary>
    /// Undo what the saving step of these lines did to their pieces — the reverse of <see cref="RecordInward"/> and
    /// <see cref="RecordOutward"/>.
    ///
    /// <para>
    /// A piece comes back only if it is still in the state the saving step left it in and that step is still its latest standing one.
    /// A number that has moved since is refused by <see cref="CanReverse"/>, and nothing is undone.
    /// </para>
    /// </summary>
    /// <param name="forward">The kind the saving step wrote, e.g. <c>Purchase</c>.</param>
    /// <param name="lineIds">The lines being undone.</param>
    /// <param name="mustBe">The status it left the pieces in.</param>
    /// <param name="backTo">Where a piece is put back to.</param>
    /// <param name="reversal">The kind written for each piece undone.</param>
    internal Result Reverse(BillingDbContext db, SerialMovementKind forward, IReadOnlyCollection<int> lineIds, SerialStatus mustBe, SerialStatus backTo, SerialMovementKind reversal, DateTime date, int? documentId, string? documentNumber, string? partyName)
    {
        // If any piece has moved since, the check fails before any status changes, so an undo
        // either restores every piece or none.
        var check = CanReverse(db, forward, lineIds, mustBe);
        if (!check.Success)
        {
            return check;
        }

        var ids = lineIds.Select(i => (int?)i).ToList();
        // Pieces are loaded tracked so the status change is saved. DistinctBy stops a piece that
        // appears on several of these lines from getting two reversal steps.
        var pieces = db.ItemSerialMovements.Where(m => m.Kind == forward && ids.Contains(m.LineId)).Select(m => m.ItemSerial!).ToList().DistinctBy(p => p.Id).ToList();

        foreach (var piece in pieces)
        {
            piece.Status = backTo;
            // The reversal step carries no line id, so OnLines and StillOnDocument for the undone
            // lines no longer pick it up. LatestStanding pairs it with the forward step by kind.
            Step(db, piece, reversal, date, documentId, null, documentNumber, partyName);
        }

        return Result.Ok();
    }

    /// <summary>
    /// Whether every piece these lines moved is still where the <paramref name="forward"/> step left it, with that step as its latest standing one.
    /// </summary>
    internal static Result CanReverse(BillingDbContext db, SerialMovementKind forward, IReadOnlyCollection<int> lineIds, SerialStatus mustBe)
    {
        // No lines means nothing to undo, so the check passes.
        if (lineIds.Count == 0)
        {
            return Result.Ok();
        }

        var ids = lineIds.Select(i => (int?)i).ToList();
        // The current status and name come in the same query as the forward steps, to build the
        // refusal message.
        var moved = db.ItemSerialMovements.AsNoTracking()
            .Where(m => m.Kind == forward && ids.Contains(m.LineId))
            .Select(m => new { m.Id, m.ItemSerialId, m.ItemSerial!.Number, m.ItemSerial!.Status, m.ItemSerial!.Item!.ItemName })
            .ToList();

        var pieceIds = moved.Select(m => m.ItemSerialId).Distinct().ToList();
        // All movements of each piece are read, so a later step on another document counts.
        var latest = db.ItemSerialMovements.AsNoTracking()
            .Where(m => pieceIds.Contains(m.ItemSerialId))
            .Select(m => new { m.ItemSerialId, m.Id, m.Kind })
            .ToList()
            .GroupBy(m => m.ItemSerialId)
            .ToDictionary(g => g.Key, g => LatestStanding(g.Select(m => (m.Id, m.Kind))));

        // Only the first blocked piece is reported. A piece is blocked when its status has changed
        // or some later step still stands over this one.
        var blocked = moved.FirstOrDefault(m => m.Status != mustBe || latest[m.ItemSerialId] != m.Id);
        if (blocked == null)
        {
            return Result.Ok();
        }

        // With an unchanged status, the piece left and came back since, for example sold and then
        // returned, so the wording points to another document.
        var what = blocked.Status == mustBe
            ? "has moved on another document"
            : blocked.Status switch
            {
                SerialStatus.Sold => "has been sold",
                SerialStatus.InStock => "is back in the shop",
                SerialStatus.ReturnedToSupplier => "was returned to the supplier",
                _ => "is no longer in the shop"
            };

        return Result.Fail($"{blocked.ItemName} …{SerialNumbers.Tail(blocked.Number)} {what} since. " + "Undo that first.");
    }

    #endregion

    #region Tracking

    /// <summary>
    /// Why an item may not be counted the way requested, or <c>null</c> when it may.
    /// How an item is counted cannot change once it has stock or recorded numbers.
    /// </summary>
    internal static string? TrackingChangeProblem(BillingDbContext db, Item item, SerialTracking requested, bool requestedBatches)
    {
        // The rules on the requested setting come first and apply to new items too.
        if (requested != SerialTracking.None && requestedBatches)
        {
            return "An item tracks batches or serial numbers, not both.";
        }

        if (requested != SerialTracking.None && item.IsService)
        {
            return "A service has no pieces to number.";
        }

        if (requested != SerialTracking.None && item.UnitsPerPack > 1)
        {
            return "An item with serial numbers is sold by the piece. Remove its pack size first.";
        }

        // A new item has no stock or numbers yet, so no stored history needs checking.
        if (item.Id == 0)
        {
            return null;
        }

        // The stored row is read untracked so the comparison uses the saved setting rather than
        // the item being edited.
        var current = db.Items.AsNoTracking().Where(i => i.Id == item.Id)
            .Select(i => new { i.SerialTracking, i.CurrentStockQty }).FirstOrDefault();
        
        if (current == null || current.SerialTracking == requested)
        {
            return null;
        }

        // A change is refused while the stored stock is non-zero, or while any piece record exists
        // for the item, whatever its status.
        if (current.CurrentStockQty != 0 || db.ItemSerials.Any(s => s.ItemId == item.Id))
        {
            return "How this item is counted can't change once it has stock or recorded numbers.";
        }

        return null;
    }

    public IReadOnlyList<string> InvariantViolations()
        {
            using var db = _factory.CreateDbContext();
            // Only tracked items are checked; the stock quantity is compared with the count of
            // pieces whose status is InStock.
            var items = db.Items.AsNoTracking()
                .Where(i => i.SerialTracking != SerialTracking.None)
                .Select(i => new { i.Id, i.ItemName, i.CurrentStockQty })
                .ToList();
            var counts = db.ItemSerials.AsNoTracking()
                .Where(s => s.Status == SerialStatus.InStock)
                .GroupBy(s => s.ItemId)
                .Select(g => new { ItemId = g.Key, Numbered = g.Count() })
                .ToDictionary(g => g.ItemId, g => g.Numbered);
            // An item with no in-stock pieces counts as 0. For example, stock 5 with 4 pieces in
            // stock reports "Phone: stock 5 but 4 numbered pieces", while stock 0 with none is
            // fine.
            return items
            .Where(i => (counts.TryGetValue(i.Id, out var n) ? n : 0) != i.CurrentStockQty)
            .Select(i => $"{i.ItemName}: stock {i.CurrentStockQty:0.###} but {(counts.TryGetValue(i.Id, out var n) ? n : 0)} numbered pieces")
            .ToList();
        }
    
    /// <summary>
    /// Walks the steps by Id. An undo step removes the most recent uncancelled forward step of its
    /// matching kind; any other step is appended. For example, Purchase 1, Sold 2, SalesReturn 3,
    /// SaleCancelled 4 removes 2 and leaves [1, 3], giving 3. An undo with nothing left to cancel is
    /// appended itself. No standing step gives 0.
    /// </summary>
    private static int LatestStanding(IEnumerable<(int Id, SerialMovementKind Kind)> steps)
    {
        var standing = new List<(int Id, SerialMovementKind Kind)>();
        foreach (var step in steps.OrderBy(s => s.Id))
        {
            if (step.Kind switch { SerialMovementKind.SaleCancelled => SerialMovementKind.Sold, SerialMovementKind.PurchaseVoided => SerialMovementKind.Purchase,
                SerialMovementKind.ReturnReversal => SerialMovementKind.SalesReturn, SerialMovementKind.CancelledDocument => SerialMovementKind.PurchaseReturn, _ => (SerialMovementKind?)null } is { } kind
                && standing.FindLastIndex(s => s.Kind == kind) is >= 0 and var found)
            {
                standing.RemoveAt(found);
            }
            else
            {
                standing.Add(step);
            }
        }

        // 0 never equals a real movement id in the callers' comparisons, so a piece whose steps
        // all cancel counts as moved.
        return standing.Count == 0 ? 0 : standing[standing.Count - 1].Id;
    }

    #endregion
}

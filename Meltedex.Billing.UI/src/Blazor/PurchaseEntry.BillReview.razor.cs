/*
 * Turns an extracted supplier bill into an editable review, and turns the edited review back into
 * a bill for validation. BuildAiReview preselects a supplier and items only on a unique match, and
 * it records the evidence page of each line. The user then edits the lines on _aiReview, picks
 * items and confirms each counted line. BuildReviewedBill rebuilds an ExtractedPurchaseBill from
 * those edits, preferring saved supplier and item data, and it re-splits each edited GST rate into
 * CGST/SGST or IGST. ValidateAiReview passes that bill to BillValidator, and red issues block
 * readiness only on fields the screen lets the user edit.
 */
using System.Text.Json;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.Services.LocalAi;

namespace Meltedex.Billing.UI.Blazor;

public partial class PurchaseEntry
{
    AiReview BuildAiReview(ExtractedPurchaseBill bill, PurchaseExtractionValidationResult validation)
    {
        // A supplier is preselected only when exactly one saved supplier matches. GSTIN is tried
        // first, trimmed and ignoring case. If two suppliers share the GSTIN or none has it, the
        // id stays 0 and the name is tried next.
        int supplierId=0;
        if(!string.IsNullOrWhiteSpace(bill.SupplierGstin))
            supplierId=_suppliers.Where(x=>string.Equals(x.Gstin?.Trim(),bill.SupplierGstin.Trim(),StringComparison.OrdinalIgnoreCase)).ToArray() is {Length:1} byGstin?byGstin[0].Id:0;
        if(supplierId==0&&!string.IsNullOrWhiteSpace(bill.SupplierName))
            supplierId=_suppliers.Where(x=>string.Equals(x.Name.Trim(),bill.SupplierName.Trim(),StringComparison.OrdinalIgnoreCase)).ToArray() is {Length:1} byName?byName[0].Id:0;
        // Holds the indexes of lines flagged as probable page-break repeats, as a set so each line
        // below can look up its own index.
        var suspectedRepeats=PurchaseBillRowSelection.SuspectedPageBreakRepeats(bill.Lines).ToHashSet();
        // ReverseCharge is true for "yes" in any case, or for exactly "1", "true" or "TRUE"; null
        // and any other value give false. A missing evidence page defaults to 1, so paging always
        // has a page.
        var review=new AiReview{
            OriginalBill=bill,
            SupplierId=supplierId,
            SuggestedSupplierName=bill.SupplierName??"",
            SuggestedSupplierGstin=bill.SupplierGstin??"",
            InvoiceNumber=bill.InvoiceNumber??"",
            InvoiceDate=bill.InvoiceDate??"",
            ReverseCharge=bill.IsReverseCharge?.Trim().Equals("yes",StringComparison.OrdinalIgnoreCase)==true||bill.IsReverseCharge?.Trim() is "1" or "true" or "TRUE",
            MultipleInvoicesSuspected=bill.MultipleInvoicesSuspected,
            HeaderEvidencePage=bill.Evidence.FirstOrDefault()?.Page??1,
            HeaderEvidenceText=bill.Evidence.FirstOrDefault()?.ExactText??"",
            ReviewPage=Math.Max(1,bill.Lines.FirstOrDefault()?.Evidence.FirstOrDefault()?.Page??1),
            Issues=validation?.Issues.ToList()??new List<ExtractionValidationIssue>(),
            Lines=bill.Lines.Select((x,index)=>{
                // Up to eight item-master candidates come from the line description. A blank
                // description gives an empty list, so the line starts with no item.
                var found=string.IsNullOrWhiteSpace(x.Description)?new List<Item>():Data.SearchItems(x.Description,8,true);
                // An item is preselected only when exactly one candidate matches the description
                // by name, or the supplier code by item code or barcode. Zero or several exact
                // matches leave ItemId at 0 for the user to choose.
                var exact=found.Where(item=>string.Equals(item.ItemName.Trim(),x.Description?.Trim(),StringComparison.OrdinalIgnoreCase)
                    ||string.Equals(item.ItemCode,x.SupplierItemCode,StringComparison.OrdinalIgnoreCase)
                    ||(!string.IsNullOrWhiteSpace(item.Barcode)&&string.Equals(item.Barcode,x.SupplierItemCode,StringComparison.OrdinalIgnoreCase))).ToArray();
                // Formatted with at most two decimals in invariant culture, so 18.00 becomes "18"
                // and 2.5 stays "2.5". OriginalGstRate starts with the same text as the editable
                // GstRate.
                var gstRate=AiLineGstRate(x,bill)?.ToString("0.##",System.Globalization.CultureInfo.InvariantCulture)??"";
                return new AiReviewLine{OriginalLine=x,Description=x.Description??"",Candidates=found,
                    EvidencePage=x.Evidence.FirstOrDefault()?.Page??1,EvidenceText=x.Evidence.FirstOrDefault()?.ExactText??x.Description??"",
                    ItemId=exact.Length==1?exact[0].Id:0,ItemSearch=exact.Length==1?exact[0].ItemName:"",
                    Quantity=PreferredReviewQuantity(x),
                    Rate=x.Rate??"",Discount=x.DiscountPercent??"",ExpectedTaxable=x.TaxableValue??"",GstRate=gstRate,OriginalGstRate=gstRate,
                    GstSplit=AiGstSplitText(x,bill),HsnSac=x.HsnSac??"",
                    Batch=CleanAiOptional(x.BatchNumber)??"",
                    Expiry=x.ExpiryDate??"",Mrp=x.Mrp??"",
                    SuspectedRepeat=suspectedRepeats.Contains(index),
                    Included=x.Included};}).ToList()
        };
        return review;
    }

    PurchaseExtractionValidationResult ValidateAiReview(AiReview review)
    {
        // Validation needs the active company's state code and the financial year's dates. Without
        // either, one red Document issue is returned and BillValidator is not called.
        var company=Session.CurrentCompany; var fy=Session.CurrentFinancialYear;
        if(company is null||fy is null)return new PurchaseExtractionValidationResult(ExtractionReviewState.Invalid,[new("active_firm_required",ExtractionIssueSeverity.Error,"Document")]);
        return BillValidator.Validate(BuildReviewedBill(review),new(company.StateCode,fy.StartDate,fy.EndDate,company.BusinessType));
    }

    ExtractedPurchaseBill BuildReviewedBill(AiReview review)
    {
        var original=review.OriginalBill;
        // When no saved supplier has this id, including SupplierId 0 for an unmatched supplier,
        // this is null and the extracted supplier fields are used.
        var supplier=_suppliers.SingleOrDefault(x=>x.Id==review.SupplierId);
        // Only an authentic GSTIN drives the derived state.
        var partyGstin=supplier?.Gstin??original.SupplierGstin;
        // The state code is chosen in order: from a well-formed GSTIN, else the saved supplier's
        // state code, else the extracted one.
        var supplierStateCode=Gstin.IsValidFormat(partyGstin)?Gstin.StateCodeOf(partyGstin):string.IsNullOrWhiteSpace(supplier?.StateCode)?original.SupplierStateCode:supplier.StateCode;
        var company=Session.CurrentCompany;
        // The supplier state is compared with the printed place of supply, or with the company
        // state when the bill printed none. If the company or either state code is missing, the
        // tax type stays null.
        var reviewTaxType=company is not null&&!string.IsNullOrWhiteSpace(company.StateCode)&&!string.IsNullOrWhiteSpace(supplierStateCode)
            ?(TaxType?)TaxRules.Determine(supplierStateCode,string.IsNullOrWhiteSpace(original.PlaceOfSupplyStateCode)?company.StateCode:original.PlaceOfSupplyStateCode)
            :null;
        var lines=review.Lines.Select(line=>{
            var originalLine=line.OriginalLine;
            // The chosen item is looked for in the line's candidates first, then in a wider
            // 50-result search on the description. If neither holds the id, match is null and the
            // HSN typed on the line is kept.
            var match=line.Candidates.SingleOrDefault(x=>x.Id==line.ItemId)??Data.SearchItems(line.Description,50,true).SingleOrDefault(x=>x.Id==line.ItemId);
            // If the edited rate does not parse, rateOk is false and the line keeps its extracted
            // CGST, SGST and IGST rates.
            var rateOk=TryAiDecimal(line.GstRate,out var gst);
            // Segment on what the user confirmed and the supply is — never on the raw bill's stale printed labels.
            var labelsMatchState=reviewTaxType==TaxType.InterState||(reviewTaxType is null&&AiComponentRate(originalLine.IgstRate,original.IgstRate)>0);
            // For example, an 18 rate within the state gives CGST "9", SGST "9" and IGST "0",
            // while across states it gives IGST "18" and zero halves. A rate of 5 halves to "2.5".
            // Only the rates are rewritten; the extracted tax amounts and line total pass through
            // unchanged.
            var half=(gst/2).ToString("0.##",System.Globalization.CultureInfo.InvariantCulture);
            var gstText=gst.ToString("0.##",System.Globalization.CultureInfo.InvariantCulture);
            return new ExtractedPurchaseLine{Serial=originalLine.Serial,Included=line.Included,Description=originalLine.Description,SupplierItemCode=originalLine.SupplierItemCode,HsnSac=match?.HsnCode??CleanAiOptional(line.HsnSac),Quantity=line.Quantity,FreeQuantity=originalLine.FreeQuantity,PackQuantity=originalLine.PackQuantity,PackUnit=originalLine.PackUnit,LooseUnit=originalLine.LooseUnit,UnitsPerPack=originalLine.UnitsPerPack,Rate=line.Rate,DiscountPercent=line.Discount,DiscountAmount=originalLine.DiscountAmount,TaxableValue=line.ExpectedTaxable,CgstRate=rateOk?(labelsMatchState?"0":half):originalLine.CgstRate,CgstAmount=originalLine.CgstAmount,SgstRate=rateOk?(labelsMatchState?"0":half):originalLine.SgstRate,SgstAmount=originalLine.SgstAmount,IgstRate=rateOk?(labelsMatchState?gstText:"0"):originalLine.IgstRate,IgstAmount=originalLine.IgstAmount,CessAmount=originalLine.CessAmount,LineTotal=originalLine.LineTotal,
                BatchNumber=CleanAiOptional(line.Batch),ManufacturingDate=originalLine.ManufacturingDate,ExpiryDate=CleanAiOptional(line.Expiry),Mrp=CleanAiOptional(line.Mrp),Evidence=originalLine.Evidence};
        }).ToArray();
        // The header prefers saved supplier details over extracted ones. Invoice number, date,
        // reverse charge and the multiple-invoices flag come from the review, the place of supply
        // defaults to the company state, and the totals are copied from the extracted bill.
        return new ExtractedPurchaseBill{SupplierName=supplier?.Name??original.SupplierName,SupplierGstin=supplier?.Gstin??original.SupplierGstin,SupplierPan=original.SupplierPan,SupplierAddress=supplier?.Address??original.SupplierAddress,SupplierCity=supplier?.City??original.SupplierCity,SupplierPincode=supplier?.Pincode??original.SupplierPincode,SupplierContactPerson=supplier?.ContactPerson??original.SupplierContactPerson,SupplierPhone=supplier?.Phone??original.SupplierPhone,SupplierEmail=supplier?.Email??original.SupplierEmail,SupplierStateCode=supplierStateCode,InvoiceNumber=review.InvoiceNumber,InvoiceDate=review.InvoiceDate,DueDate=original.DueDate,PlaceOfSupplyStateCode=string.IsNullOrWhiteSpace(original.PlaceOfSupplyStateCode)?Session.CurrentCompany?.StateCode:original.PlaceOfSupplyStateCode,Currency=original.Currency,IsReverseCharge=review.ReverseCharge?"true":"false",TaxableValue=original.TaxableValue,InvoiceDiscount=original.InvoiceDiscount,OtherCharges=original.OtherCharges,CgstRate=original.CgstRate,CgstAmount=original.CgstAmount,SgstRate=original.SgstRate,SgstAmount=original.SgstAmount,IgstRate=original.IgstRate,IgstAmount=original.IgstAmount,CessAmount=original.CessAmount,RoundOff=original.RoundOff,GrandTotal=original.GrandTotal,Irn=original.Irn,EwayBillNumber=original.EwayBillNumber,
            MultipleInvoicesSuspected=review.MultipleInvoicesSuspected,PrintedItemCount=original.PrintedItemCount,Pages=original.Pages,Lines=lines,Evidence=original.Evidence};
    }

    // Only fields the user can actually edit on screen count, so there is never a red it cannot clear.
    bool AiFieldEditable(AiReviewLine? line,string? field)=>field switch
    {
        "InvoiceNumber" or "InvoiceDate" or "Quantity" or "Included" or "Rate" or "DiscountPercent"=>true,
        "HsnSac"=>line is {ItemId:0},
        "BatchNumber" or "ExpiryDate" or "Mrp"=>Biz==BusinessType.Pharmacy,
        _=>false
    };

    /// <summary>
    /// Maps a 1-based issue line number to its review line. Returns null for header issues without
    /// a number, for out-of-range numbers, or when no review is open.
    /// </summary>
    AiReviewLine? AiLineOf(int? lineNumber)=>_aiReview is {} b&&lineNumber is int n&&n>=1&&n<=b.Lines.Count?b.Lines[n-1]:null;

    bool AiHasEditableRed(PurchaseExtractionValidationResult validation)=>AiBlockingIssues(validation).Any();

    /// <summary>
    /// A header issue has no line, so a red HsnSac issue there never blocks, while a red
    /// InvoiceNumber issue does.
    /// </summary>
    IEnumerable<ExtractionValidationIssue> AiBlockingIssues(PurchaseExtractionValidationResult validation)=>
        validation.Issues.Where(x=>x.Severity==ExtractionIssueSeverity.Error&&AiFieldEditable(AiLineOf(x.LineNumber),x.Field));

    /// <summary>
    /// Same rule as the blocking filter, limited to one 1-based line; it decides whether that line
    /// may be confirmed.
    /// </summary>
    bool AiLineHasEditableRed(PurchaseExtractionValidationResult validation,int lineNumber)=>
        validation.Issues.Any(x=>x.LineNumber==lineNumber&&x.Severity==ExtractionIssueSeverity.Error&&AiFieldEditable(AiLineOf(lineNumber),x.Field));

    /// <summary>
    /// Ready only when all of these hold: multiple invoices are not suspected, RequiredMatchCount
    /// is 0, an invoice number is present and the date parses, at least one line counts, no
    /// editable red issue is left, and every counted line is confirmed.
    /// </summary>
    bool AiReviewReady(AiReview review,PurchaseExtractionValidationResult validation)=>
        review is {MultipleInvoicesSuspected:false,RequiredMatchCount:0}&&!string.IsNullOrWhiteSpace(review.InvoiceNumber)
        &&TryReviewDate(review.InvoiceDate,out _)&&review.Lines.Any(x=>x.Counts)
        &&!AiHasEditableRed(validation)
        &&review.Lines.Where(x=>x.Counts).All(x=>x.Confirmed);

    /// <summary>
    /// Keeping a suspected repeat includes the line. Dropping it excludes the line and clears its
    /// confirmation, so an excluded line is never left checked.
    /// </summary>
    void DecideRepeat(AiReviewLine line,bool keep)
    {
        line.Included=keep;
        if(!keep)line.Confirmed=false;
    }

    void ToggleLineConfirm(AiReviewLine line)=>line.Confirmed=!line.Confirmed;

    /// <summary>
    /// Checks run in order: a confirmed line offers undo, then an unmatched item, then an editable
    /// red issue on this line. Only after those comes a GST note or the plain prompt.
    /// </summary>
    string AiConfirmTitle(AiReviewLine line,PurchaseExtractionValidationResult validation,int lineNumber)
    {
        if(line.Confirmed)return L("PR_CheckedUndo");
        if(line.ItemId==0)return L("PR_ChooseItemFirst");
        if(AiLineHasEditableRed(validation,lineNumber))return L("PR_FixRedFirst");
        // Confirming acknowledges a GST label difference — say which one, in plain words first.
        var gstNote=AiItemGstNote(line);
        return gstNote is null?L("PR_ILookedLine"):"GST warning: "+gstNote+". Click to acknowledge after checking the supplier bill.";
    }

    static void UnconfirmLine(AiReviewLine line)=>line.Confirmed=false;

    /// <summary>
    /// Precedence is: left out explicitly, then confirmed, then needs attention. A suspected repeat
    /// with Included still null is undecided, which also marks the row.
    /// </summary>
    string AiRowClass(AiReviewLine line)=>line.Included==false?"leftout":line.Confirmed?"confirmed":
        AiLineNeedsAttention(line)||AiItemGstNote(line)!=null||(line.SuspectedRepeat&&line.Included is null)?"needs":"";

    /// <summary>
    /// Both lookups search only the line's current candidates, which is why selecting an item
    /// inserts it into that list.
    /// </summary>
    string? AiMatchedHsn(AiReviewLine line)=>line.Candidates.FirstOrDefault(x=>x.Id==line.ItemId)?.HsnCode;
    Item? AiMatchedItem(AiReviewLine line)=>line.Candidates.FirstOrDefault(x=>x.Id==line.ItemId);

    static IReadOnlyList<int> AiReviewPages(AiReview review)
    {
        // Pages below 1 count as page 1, then are deduplicated and sorted. Evidence pages 0, 3 and
        // 3 give [1, 3], and no lines give [1].
        var pages=review.Lines.Select(x=>Math.Max(1,x.EvidencePage)).Distinct().OrderBy(x=>x).ToList();
        return pages.Count==0?new[]{1}:pages;
    }

    static int AiActiveReviewPage(AiReview review)
    {
        var pages=AiReviewPages(review);
        // A stored page that no longer holds any line falls back to the first page.
        return pages.Contains(review.ReviewPage)?review.ReviewPage:pages[0];
    }

    /// <summary>
    /// Numbers are 1-based positions in the whole line list, so they match issue line numbers
    /// rather than positions within the page.
    /// </summary>
    static IEnumerable<(AiReviewLine Line,int Number)> AiReviewLinesForPage(AiReview review,int page)=>
        review.Lines.Select((line,index)=>(line,index+1)).Where(x=>Math.Max(1,x.line.EvidencePage)==page);

    void SelectAiReviewPage(int page)
    {
        // A page holding no lines is ignored.
        if(_aiReview is not {} review||!AiReviewPages(review).Contains(page))return;
        review.ReviewPage=page;
        // Switching pages closes every item dropdown and points the bill panel at that page's
        // first line. The source page reloads only when it differs.
        foreach(var line in review.Lines)line.ItemSearchOpen=false;
        var first=review.Lines.FirstOrDefault(x=>Math.Max(1,x.EvidencePage)==page);
        review.ActiveEvidence=first is null?null:AiBillItemText(first);
        if(review.SourcePage!=page)LoadAiSourcePage(page);
    }

    static string AiBillItemText(AiReviewLine line)=>
        // A human correction normally changes the description, not the quoted document text.
        // Prefer the quoted text so the bill panel stays the exact source, but keep the old
        // description fallback for older/manual rows that have no quote at all.
        !string.IsNullOrWhiteSpace(line.EvidenceText)?line.EvidenceText.Trim():line.Description;

    string AiItemSearchTitle(AiReviewLine line)=>AiMatchedItem(line) is {} existing
        ?existing.ItemName
        :"Type an item name, code or barcode to search Item Master";

    void OpenAiExistingItemSearch(AiReviewLine line)
    {
        // Closes every other row's dropdown first, so only one search is open at a time.
        if(_aiReview is {} review)
            foreach(var row in review.Lines.Where(x=>!ReferenceEquals(x,line)))row.ItemSearchOpen=false;
        // Candidates are fetched only when the list is empty, using the typed search or else the
        // description.
        if(line.Candidates.Count==0)
            line.Candidates=Data.SearchItems(string.IsNullOrWhiteSpace(line.ItemSearch)?line.Description:line.ItemSearch,8,true);
        line.ItemSearchOpen=true;
    }

    void SearchAiExistingItems(AiReviewLine line,string? value)
    {
        // Leading spaces are dropped. The item stays matched only while the text equals its name,
        // ignoring case and outer spaces: "soap " over "Soap" keeps it, but any other edit clears
        // ItemId.
        line.ItemSearch=value?.TrimStart()??"";
        if(AiMatchedItem(line) is not {} matched||!matched.ItemName.Equals(line.ItemSearch.Trim(),StringComparison.OrdinalIgnoreCase))line.ItemId=0;
        var query=string.IsNullOrWhiteSpace(line.ItemSearch)?line.Description:line.ItemSearch;
        // A failed search empties the candidates and sets a notification, so the exception does
        // not leave the input handler.
        try
        {
            line.Candidates=string.IsNullOrWhiteSpace(query)?new():Data.SearchItems(query,8,true);
        }
        catch(Exception ex)
        {
            line.Candidates=new();
            _notify=UI.Common.UiErrorReporter.Report(ex,"Item search failed");
        }
        line.ItemSearchOpen=true;
        // Any typing withdraws the line's confirmation, so it must be checked again.
        UnconfirmLine(line);
    }

    void SelectAiExistingItem(AiReviewLine line,Item item)
    {
        // The chosen item is added at the front when absent, so AiMatchedItem and AiMatchedHsn can
        // still find it. Selecting also clears the confirmation.
        if(line.Candidates.All(x=>x.Id!=item.Id))line.Candidates.Insert(0,item);
        line.ItemId=item.Id;line.ItemSearch=item.ItemName;line.ItemSearchOpen=false;
        UnconfirmLine(line);
    }
}

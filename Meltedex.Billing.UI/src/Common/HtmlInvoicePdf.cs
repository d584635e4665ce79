/*
 * Turns a sales invoice into an A4 PDF by feeding JSON to a local HTML template hosted in
 * WebView2. BuildPayload joins the template settings from InvoiceTemplateSettings.ForBill with
 * invoice data shaped by BuildData. In that data, amounts become N2 strings and optional blocks
 * become null. Render opens a small modal RenderWindow that loads the template, passes it the
 * JSON, localizes the page and prints it to the given path. Any failure is kept in Error and
 * rethrown once the dialog has closed.
 */
using System.Text.Json;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
namespace Meltedex.Billing.UI.Common;
/// <summary>Prints the invoice PDF from the HTML template in WebView2.</summary>
public static class HtmlInvoicePdf
{
    /// <summary>
    /// Blocks until the window closes and returns the same path it was given.
    /// </summary>
    public static string Render(SalesInvoice inv,Company company,string title,string path,InvoiceReturnInfo? returned=null,bool testDocument=false)
    {using var window=new RenderWindow(BuildPayload(inv,company,title,returned,testDocument),path);window.ShowDialog();if(window.Error!=null)throw new InvalidOperationException(window.Error);return path;}
    /// <summary>The JSON the template's <c>render()</c> reads.</summary>
    public static string BuildPayload(SalesInvoice inv,Company company,string title,InvoiceReturnInfo?returned=null,bool testDocument=false)
    {var s=InvoiceTemplateSettings.ForBill(company,inv);bool hasGstin=inv.GstSchemeSnapshot==GstScheme.Composition;
    return JsonSerializer.Serialize(new{settings=new{template=s.TemplateId,accent=s.Accent,hsn=s.ShowHsn||hasGstin,tax=s.ShowTaxSummary||hasGstin,
        bank=s.ShowBank,paymentQr=s.ShowPaymentQr,sign=s.ShowSignature||hasGstin,logo=s.LogoDataUri},data=BuildData(inv,company,title,s,returned,testDocument)});
    }
    private static object BuildData(SalesInvoice inv,Company company,string title,InvoiceTemplateSettings s,InvoiceReturnInfo?returned,bool testDocument)
    {
        // This one amount is used for both the balance shown on the bill and the amount placed in
        // the QR.
        decimal due=InvoicePdf.CurrentAmountDue(inv);
        // The payment QR is only for a saved, open bill.
        bool showQr=!testDocument&&inv.Id>0&&inv.Status==InvoiceStatus.Active&&s.ShowPaymentQr;
        string? payUri=showQr?UpiPaymentLink.ForAmount(s.UpiId,company.Name,due):null;
        // If no amount link is produced, the QR falls back to a plain shop link, and qr.amount is
        // then left null so no amount is printed beside it.
        string? shopName=showQr&&payUri==null?UpiPaymentLink.ForShop(s.UpiId,company.Name):null;

        bool payments=InvoicePaymentDisplay.ShowBreakdown(inv);
        bool billDiscountApart=PriceModeDisplay.ShowsBillDiscountSeparately(inv);
        var st=new{name=company.Name??"",phone=company.Phone??"",gstin=FirmGstIdentity.ForPrint(inv.GstSchemeSnapshot,inv.FirmGstinSnapshot,company),address=company.Address??""};
        // With no party, the bill is made out to "Cash"; the address and phone typed on the bill
        // win over those stored on the party.
        var party=new{name=inv.Party?.Name??"Cash",address=inv.BillingAddress??inv.Party?.Address??"",phone=inv.CustomerPhone??inv.Party?.Phone??"",gstin=inv.Party?.Gstin??""};
        var f=new{number=inv.InvoiceNumber??"",date=inv.InvoiceDate.ToString("dd-MM-yyyy"),place=GstStateCodes.DisplayNameAndCode(inv.PlaceOfSupplyStateCode)};
        // A null here drops the return block from the JSON; @ref escapes the keyword so the key
        // comes out as "ref".
        var ret=returned is null?null:new{full=returned.FullyReturned,label=returned.FullyReturned?"Returned":"Partially returned",@ref=returned.CreditNoteReference};
        bool cancelled=inv.Status==InvoiceStatus.Cancelled;
        var note=CorrectionNote.For(inv);
        var correction=note==null?null:new{headline=note.Headline,sentence=note.Sentence};
        string replacedBy=CorrectionNote.ReplacedBy(inv);
        bool preview=testDocument;string taxNotice=InvoicePdf.SalesTaxNotice(inv)??"";
        string terms=company.InvoiceTerms??"";
        string? qrTarget=payUri??shopName;
        // The QR is embedded as a base64 PNG data URI, so the template needs no separate image
        // file.
        string? qrPng=qrTarget is not null?("data:image/png;base64,"+Convert.ToBase64String(UpiPaymentLink.Png(qrTarget,6))):null;
        // The GST column shows the IGST rate when it is positive and otherwise CGST plus SGST, so
        // 2.5 + 2.5 gives "5%"; the discount cell is blank when the percent is zero.
        var items=inv.Items.Select(l=>new{name=l.Item?.ItemName??"",sub=PriceModeDisplay.PharmaDetails(l),hsn=l.HsnCode??"",qty=PriceModeDisplay.QuantityCell(l),rate=Money(PriceModeDisplay.ShownRate(l)),gst=(l.IgstRate>0?l.IgstRate:l.CgstRate+l.SgstRate).ToString("0.##")+"%",disc=l.DiscountPercent>0?l.DiscountPercent.ToString("0.##"):"",amount=Money(PriceModeDisplay.ShownAmount(l,billDiscountApart))}).ToList();
        // The has* flags tell the template which rows to show, and hasCgst covers SGST too;
        // paymentMode is a summary when there are several payment parts, one label for a single
        // part, and "Cash" when there are none.
        var tot=new{
            hasBillDiscount=billDiscountApart,subTotal=Money(PriceModeDisplay.SubTotal(inv)),billDiscount=Money(inv.BillDiscount),taxable=Money(inv.TotalTaxable),
            cgst=Money(inv.TotalCgst),sgst=Money(inv.TotalSgst),igst=Money(inv.TotalIgst),cess=Money(inv.TotalCess),
            hasCgst=inv.TotalCgst>0||inv.TotalSgst>0,hasIgst=inv.TotalIgst>0,hasCess=inv.TotalCess>0,
            round=Money(inv.RoundOff),grand=Money(inv.GrandTotal),
            paidNow=Money(inv.PaidNowAmount),balanceDue=Money(due),
            hasPartPayment=payments,
            paymentMode=InvoicePaymentDisplay.Parts(inv).Count>1?InvoicePaymentDisplay.Summary(inv):(InvoicePaymentDisplay.Parts(inv).FirstOrDefault() is { } pay?InvoicePaymentDisplay.Label(pay.Mode):"Cash"),
            words=inv.AmountInWords??""
        };
        var bank=new{name=s.BankName??"",account=s.BankAccount??"",ifsc=s.BankIfsc??"",branch=s.BankBranch??"",holder=s.BankAccountName??"",upi=s.UpiId??""};
        // The anonymous property names become the JSON keys exactly as written, and these are the
        // names the template reads.
        return new{title,company=st,party,meta=f,returned=ret,cancelled,revision=correction,replacedBy,testDocument=preview,taxNotice,terms,items,totals=tot,bank,
            qr=qrPng is null?null:new{image=qrPng,amount=payUri==null?null:Money(due),upi=s.UpiId??""}};
    }
    /// <summary>
    /// N2 gives two decimals with the current culture's separators, for example 1234.5 → "1,234.50"
    /// where a comma groups thousands.
    /// </summary>
    internal static string Money(decimal d)=>d.ToString("N2");
    private sealed class RenderWindow:Form
    {
        /// <summary>
        /// The browser stays hidden behind the status label, because it is only used to lay out and
        /// print the page.
        /// </summary>
        private readonly Microsoft.Web.WebView2.WinForms.WebView2 _web=new(){Dock=DockStyle.Fill,Visible=false};
        private readonly string _payload;private readonly string _path;public string?Error;
        /// <summary>
        /// With no control box the user cannot close the dialog mid-print; the work starts on
        /// Shown, once the window exists.
        /// </summary>
        public RenderWindow(string payload,string path){_payload=payload;_path=path;Text="Preparing invoice";FormBorderStyle=FormBorderStyle.FixedDialog;StartPosition=FormStartPosition.CenterParent;MinimizeBox=MaximizeBox=false;ControlBox=false;ClientSize=new Size(340,96);Controls.Add(new Label{Dock=DockStyle.Fill,Text="Preparing your invoice…\nबिल तैयार हो रहा है…",TextAlign=ContentAlignment.MiddleCenter,UseMnemonic=false});Controls.Add(_web);Shown+=async(_,_)=>await RunAsync();}
        private async Task RunAsync(){try{
            var environment=await InvoiceWebViewRuntime.GetEnvironmentAsync();
            await _web.EnsureCoreWebView2Async(environment);
            var template=InvoiceWebViewRuntime.TemplatePath();if(!File.Exists(template))throw new FileNotFoundException("invoice_maker.html not found",template);
            // The handler is attached before Navigate so the completion event cannot be missed,
            // and it is detached once the page has loaded.
            var loaded=new TaskCompletionSource<bool>();void Loaded(object?s,Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)=>loaded.TrySetResult(e.IsSuccess);
            _web.CoreWebView2.NavigationCompleted+=Loaded;_web.CoreWebView2.Navigate(new Uri("file:///"+template.Replace("\\","/")).ToString());await loaded.Task;_web.CoreWebView2.NavigationCompleted-=Loaded;
            // The payload is inserted into the script as-is, so the template receives it as an
            // object literal.
            await _web.CoreWebView2.ExecuteScriptAsync("window.DalrovioInvoice.render("+_payload+");");
            await HtmlLocalization.LocalizeStaticDocumentAsync(_web.CoreWebView2,"Invoice PDF");
            // 8.27 × 11.69 inches is A4; margins are zero so the template sets its own, and
            // backgrounds are kept so coloured fills print.
            var settings=_web.CoreWebView2.Environment.CreatePrintSettings();settings.ShouldPrintBackgrounds=true;settings.PageWidth=8.27;settings.PageHeight=11.69;settings.MarginTop=settings.MarginBottom=settings.MarginLeft=settings.MarginRight=0;
            await _web.CoreWebView2.PrintToPdfAsync(_path,settings);
        }catch(Exception ex){Error=UiErrorReporter.ReportReadOnly(ex,"Could not prepare the invoice PDF");}finally{Close();}}
        protected override void Dispose(bool disposing){if(disposing)_web.Dispose();base.Dispose(disposing);}
    }
}

using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;
using Meltedex.Billing.UI.Forms.Masters;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Extensions.DependencyInjection;
using Meltedex.Billing.Services;
namespace Meltedex.Billing.UI.Forms.Transactions;
public sealed class DetailedSaleBlazorForm:Form,IDirtyAware
{
 private readonly InvoiceService _invoices; private readonly AppSession _session; private readonly TransactionMessageSender _messageSender;
 private readonly BlazorHostBridge _bridge=new();
 public bool HasUnsavedChanges=>_bridge.HasUnsavedChanges;
 public DetailedSaleBlazorForm(IServiceProvider services,InvoiceService invoices,AppSession session,TransactionMessageSender messageSender){_invoices=invoices;_session=session;_messageSender=messageSender;
 Text="Sale";StartPosition=FormStartPosition.CenterScreen;WindowState=FormWindowState.Maximized;
 var web=new BlazorWebView{Dock=DockStyle.Fill,HostPage="wwwroot\\index.html",Services=services};
 web.RootComponents.Add<DetailedSale>("#app",new Dictionary<string,object?>{["Host"]=_bridge});Controls.Add(web);
 _bridge.ViewRequested+=OnView;_bridge.TestPrintRequested+=OnPrintSetup;
 _bridge.PrintA4Requested+=OnPrintA4;_bridge.PrintA4OnceRequested+=OnPrintA4Once;_bridge.PrintThermalRequested+=OnThermal;_bridge.PrintThermalOnceRequested+=OnThermalOnce;
 _bridge.NavigateRequested+=OnNavigate;_bridge.TransactionMessageRequested+=OnTransactionMessage;_bridge.WhatsAppAfterSaveRequested+=OnWhatsApp;_bridge.CorrectRequested+=OnCorrect;_bridge.SalesReturnRequested+=OnSalesReturn;
 _bridge.OpenNewItemEntry=(name,afterClose)=>BeginInvoke(new Action(()=>{using var form=services.GetRequiredService<ItemMasterBlazorForm>();form.EnableModalEscapeClose();form.StartNewItem(name);form.ShowDialog(this);afterClose();}));}
 public bool LoadForCorrection(SalesInvoice invoice)
 {
 if(invoice.Status!=InvoiceStatus.Active)return false;
 _bridge.StartCorrection(invoice.Id);
 Text="Correct "+invoice.InvoiceNumber;
 return true;
 }
 private void OnPrintSetup(TestPrintRequest request)
 {
  BeginInvoke(new Action(()=>
  {
   if(IsDisposed)return;
   var outcome=TestPrintWorkflow.Setup(request.Kind,request.Company,this);
   _bridge.RaiseTestPrintCompleted(request.Kind,outcome.Success,outcome.Message);
   if(outcome.Success)UiKit.Toast(this,outcome.Message);
  }));
 }
 protected override void Dispose(bool disposing)
 {
  if(disposing)
  {
   _bridge.ViewRequested-=OnView;
   _bridge.TestPrintRequested-=OnPrintSetup;_bridge.PrintA4Requested-=OnPrintA4;_bridge.PrintA4OnceRequested-=OnPrintA4Once;_bridge.PrintThermalRequested-=OnThermal;_bridge.PrintThermalOnceRequested-=OnThermalOnce;
   _bridge.NavigateRequested-=OnNavigate;_bridge.TransactionMessageRequested-=OnTransactionMessage;_bridge.WhatsAppAfterSaveRequested-=OnWhatsApp;_bridge.CorrectRequested-=OnCorrect;_bridge.SalesReturnRequested-=OnSalesReturn;
   _bridge.OpenNewItemEntry=null;
  }
  base.Dispose(disposing);
 }
 private void Ui(Action action){if(InvokeRequired)BeginInvoke(action);else action();}
 private void AfterWebCallback(Action action)
 {
  if(IsDisposed||!IsHandleCreated)return;
  BeginInvoke(new Action(()=>{if(!IsDisposed)action();}));
 }
    private void OnNavigate(string key)
    {
        AfterWebCallback(()=>
        {
            if(key=="correction-complete")
            {
                DialogResult=DialogResult.OK;
                Close();
                return;
            }
            if(key=="correction-cancel")
            {
                DialogResult=DialogResult.Cancel;
                Close();
                return;
            }
            Navigate?.Invoke(key);
        });
    }
 public Action<string>? Navigate{get;set;}
 private void OnThermal(int id){Ui(()=>{var inv=_invoices.GetSalesInvoice(id);if(inv==null||_session.CurrentCompany==null)return;var o=ReceiptPrinter.PrintThermalWithFeedback(inv,_session.CurrentCompany,this,false);_bridge.RaisePrintOutcome(id,o!=null,o);});}
 private void OnThermalOnce(int id){Ui(()=>{var inv=_invoices.GetSalesInvoice(id);if(inv==null||_session.CurrentCompany==null)return;var o=ReceiptPrinter.PrintThermalWithFeedback(inv,_session.CurrentCompany,this,true);_bridge.RaisePrintOutcome(id,o!=null,o);});}
 private void OnWhatsApp(int id){AfterWebCallback(()=>SalesBillActions.WhatsApp(this,_invoices,_session,id));}
 private void OnCorrect(int id){AfterWebCallback(()=>
 {
 if(SalesBillActions.Correct(this,_invoices,_session,id))
 _bridge.RaiseReload();
 });}
private void OnSalesReturn(int id)
{
    AfterWebCallback(()=>
    {
        SalesBillActions.Return(this,id);
        _bridge.RaiseReload();
    });
}
 private void OnPrintA4(int id){AfterWebCallback(()=>PrintA4(id,false));}
 private void OnPrintA4Once(int id){AfterWebCallback(()=>PrintA4(id,true));}
 private void PrintA4(int id,bool chooseOnce)
 {
 var inv=_invoices.GetSalesInvoice(id);if(inv==null||_session.CurrentCompany==null)return;
 var printed=InvoicePdf.GenerateAndPrint(inv,_session.CurrentCompany,chooseOnce,out _,out var message);
 _bridge.RaisePrintOutcome(id,printed,message);
 }
 private void OnTransactionMessage(WhatsAppDocumentType type,int id)
 {
     AfterWebCallback(async()=>
     {
         var result=await _messageSender.SendAsync(type,id,()=>
             UiKit.TransactionSendingToast(this));
         UiKit.TransactionToast(this,result);
     });
 }
 private void OnView(int id){AfterWebCallback(()=>{var inv=_invoices.GetSalesInvoice(id);if(inv==null||_session.CurrentCompany==null)return;try{using var d=BillPreviewDialog.ForSales("Bill "+inv.InvoiceNumber+" · "+inv.Party?.Name,inv,_session.CurrentCompany,()=>ReceiptPrinter.PrintThermalWithFeedback(inv,_session.CurrentCompany,null,false));d.ShowDialog(this);}catch(Exception ex){UiKit.Error(UiErrorReporter.ReportReadOnly(ex,"Could not show the bill"),"Problem");}});}
}

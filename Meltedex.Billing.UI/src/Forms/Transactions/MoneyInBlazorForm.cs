using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.UI.Common;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Extensions.DependencyInjection;
using Meltedex.Billing.Services;
using System.Collections.Generic;
namespace Meltedex.Billing.UI.Forms.Transactions;
public sealed class MoneyInBlazorForm:Form,IDirtyAware
{
 public bool HasUnsavedChanges=>_bridge.HasUnsavedChanges;
 private readonly BlazorHostBridge _bridge=new();
 private readonly TransactionMessageSender _messageSender;
 public MoneyInBlazorForm(IServiceProvider services,TransactionMessageSender messageSender)
 {
  _messageSender=messageSender;
  Text="Money In";StartPosition=FormStartPosition.CenterScreen;WindowState=FormWindowState.Maximized;
  var web=new BlazorWebView{Dock=DockStyle.Fill,HostPage="wwwroot\\index.html",Services=services};
  web.RootComponents.Add<MoneyIn>("#app",new Dictionary<string,object?>{["Host"]=_bridge});Controls.Add(web);BlazorDialogEscape.Enable(web,this);
  _bridge.PickMoneyProof=()=>{using var d=new OpenFileDialog{Filter="Proof (PDF/JPG/PNG)|*.pdf;*.jpg;*.jpeg;*.png",Title="Choose money received proof"};return d.ShowDialog(this)==DialogResult.OK?d.FileName:null;};
  _bridge.PrintReceiptVoucher=info=>
  {
   var company=services.GetRequiredService<AppSession>().CurrentCompany??new Company{Name="Meltedex Billing"};
   try{InvoicePdf.GenerateVoucherAndOpen("RECEIPT · रसीद",company,info.Number,info.Date,info.Party,info.Amount,info.Mode,info.RefNo,info.Narration);}
   catch(Exception ex){UiKit.Error(UiErrorReporter.ReportAfterSave(ex,"Receipt printing failed"),"Problem");}
  };
  _bridge.TransactionMessageRequested+=SendMessage;
 }
 protected override void Dispose(bool disposing)
 {
  if(disposing)_bridge.TransactionMessageRequested-=SendMessage;
  base.Dispose(disposing);
 }
 private void SendMessage(WhatsAppDocumentType type,int id)
 {
  BeginInvoke(new Action(async()=>
  {
   var result=await _messageSender.SendAsync(type,id,
    ()=>UiKit.TransactionSendingToast(this));
   UiKit.TransactionToast(this,result);
  }));
 }
 public void StartFor(MoneyEntryPrefill request) =>
  _bridge.StartMoneyEntry(request.LedgerId,request.SuggestedAmount,request.InvoiceId);
}

using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using System.Collections.Generic;
namespace Meltedex.Billing.UI.Forms.Transactions;
public sealed class ExpenseBlazorForm:Form,IDirtyAware
{
 public void StartAt(int id) => _bridge.StartAtRecord(id);
 // The record wizard, its busy state and its attachment draft all live in
 // the Blazor workflow; this flag delegates to it so the close prompt asks
 // exactly when work would otherwise disappear.
 public bool HasUnsavedChanges => _bridge.HasUnsavedChanges;
 private readonly BlazorHostBridge _bridge=new();
 public ExpenseBlazorForm(IServiceProvider services)
 {
  Text="Expenses · खर्च";StartPosition=FormStartPosition.CenterScreen;WindowState=FormWindowState.Maximized;
  var web=new BlazorWebView{Dock=DockStyle.Fill,HostPage="wwwroot\\index.html",Services=services};
  web.RootComponents.Add<ExpenseEntry>("#app",new Dictionary<string,object?>{["Host"]=_bridge});Controls.Add(web);
  _bridge.PickExpenseBills=()=>{using var d=new OpenFileDialog{Filter="Bills (PDF/JPG/PNG)|*.pdf;*.jpg;*.jpeg;*.png",Multiselect=true,Title="Choose expense bill · खर्च का बिल चुनें"};
   return d.ShowDialog(this)==DialogResult.OK?d.FileNames:null;};
 }
}

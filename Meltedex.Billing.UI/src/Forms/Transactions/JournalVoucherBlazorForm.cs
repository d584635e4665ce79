using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using System.Collections.Generic;
namespace Meltedex.Billing.UI.Forms.Transactions;
public sealed class JournalVoucherBlazorForm:Form,IDirtyAware
{
 // The header, untouched flag and every leg row live inside the Blazor
 // entry; delegating avoids a flag that misses a newly added leg field.
 public bool HasUnsavedChanges => _bridge.HasUnsavedChanges;
 private readonly BlazorHostBridge _bridge=new();
 public JournalVoucherBlazorForm(IServiceProvider services)
 {
  Text="Journal Voucher";StartPosition=FormStartPosition.CenterScreen;WindowState=FormWindowState.Maximized;
  var web=new BlazorWebView{Dock=DockStyle.Fill,HostPage="wwwroot\\index.html",Services=services};
  web.RootComponents.Add<JournalEntry>("#app",new Dictionary<string,object?>{["Host"]=_bridge});Controls.Add(web);
 }
}

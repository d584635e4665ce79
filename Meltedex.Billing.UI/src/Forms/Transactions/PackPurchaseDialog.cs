using Meltedex.Billing.Domain;
using Meltedex.Billing.UI.Common;
using Meltedex.Billing.Services;
namespace Meltedex.Billing.UI.Forms.Transactions;
public sealed class PackPurchaseDialog:Form
{
    private readonly Item _item;
    private readonly NumericUpDown _packs,_price,_mrp;
    private readonly Label _preview;
    public PackPurchaseConversion? Conversion{get;private set;}
    public PackPurchaseDialog(Item item)
    {
        _item=item;
        Text="Enter purchase by pack · पैक से खरीद";ClientSize=new Size(550,376);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=MinimizeBox=false;
        StartPosition=FormStartPosition.CenterParent;BackColor=Color.White;Font=new Font("Segoe UI",10F);
        var unit=item.PrimaryUnit?.Symbol ?? "unit";
        var packName=string.IsNullOrWhiteSpace(item.PackName)?"Pack":item.PackName;
        Controls.Add(new Label{Text=$"{item.ItemName}\n1 {packName} = {item.UnitsPerPack:0} {unit}",Left=24,Top=18,Width=500,Height=52,Font=new Font("Segoe UI Semibold",11F),UseMnemonic=false});
        AddField(UiLocalizer.TranslateHtmlCaption("How many packs? · कितने पैक?",Text),_packs=UiKit.Num(190,84,150,0,1000000000M),84);
        AddField($"Purchase price / {packName} · खरीद भाव",_price=UiKit.Num(190,130,150,2,1000000000M),134);
        AddField(UiLocalizer.TranslateHtmlCaption("Printed MRP / pack · पैक का छपा MRP",Text),_mrp=UiKit.Num(190,176,150,2,1000000000M),184);
        _preview=new Label{Left=24,Top=238,Width=500,Height=55,ForeColor=UiKit.Accent,UseMnemonic=false};Controls.Add(_preview);
        var apply=UiKit.Button("✔ APPLY · लगाएँ (Enter)",170,312,230,true,UiKit.Success);
        var cancel=UiKit.Button("CANCEL · रहने दें (Esc)",410,312,125,false);
        apply.DialogResult=DialogResult.None;apply.Click+=(_,_)=>Apply();cancel.DialogResult=DialogResult.Cancel;
        Controls.AddRange([apply,cancel]);AcceptButton=apply;CancelButton=cancel;
        foreach(var d in new[] {_packs,_price,_mrp}) d.ValueChanged+=(_,_)=>UpdatePreview();
        _packs.Value=1;_price.Value=Math.Min(_price.Maximum,item.PurchaseRate*item.UnitsPerPack);
        _mrp.Value=Math.Min(_mrp.Maximum,item.Mrp*item.UnitsPerPack);
        Shown+=(_,_)=>{_packs.Focus();_packs.Select(0,_packs.Text.Length);};UpdatePreview();
    }
    private void AddField(string text,Control input,int top)
    {
        Controls.Add(new Label{Text=text,Left=24,Top=top+9,Width=160,Height=36,UseMnemonic=false});
        input.SetBounds(190,top,150,30);Controls.Add(new FieldFrame(input));
    }
    private void UpdatePreview()
    {
        var result=PackConversionService.ConvertPurchase(_packs.Value,_item.UnitsPerPack,_price.Value,_mrp.Value);
        if(!result.Success){_preview.Text=result.Error!;return;}
        var conversion=result.Value!;var unit=_item.PrimaryUnit?.Symbol ?? "unit";
        var label=UiLocalizer.TranslateHtmlCaption("Will enter · दर्ज होगा",Text);
        _preview.Text=$"{label}: Qty {conversion.LooseQuantity:0} {unit} · Rate ₹{conversion.LooseRate:0.00}/{unit} · MRP ₹{conversion.LooseMrp:0.00}/{unit}";
    }
    private void Apply()
    {
        var result=PackConversionService.ConvertPurchase(_packs.Value,_item.UnitsPerPack,_price.Value,_mrp.Value);
        if(!result.Success){UiKit.Error(result.Error!,"Problem");return;}
        Conversion=result.Value;DialogResult=DialogResult.OK;Close();
    }
}

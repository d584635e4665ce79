/*
 * Shows a drop-down of ranked product suggestions under a text box while the user types, and
 * writes the chosen name back into the box. Each keystroke restarts a 110 ms timer, and when the
 * timer fires, Refresh searches the index set by SetSource and fills an owner-drawn list placed
 * just below the box in the same parent. Arrow keys, Enter and Escape in the box drive the list.
 * The _choosing flag keeps the text changes made by Pick and ShowNow from starting another search.
 */
using Meltedex.Billing.Services;
namespace Meltedex.Billing.UI.Common;
public sealed class FuzzyProductSuggestor:IDisposable
{    private readonly TextBox _text; private readonly ListBox _list=new(){Visible=false,IntegralHeight=false,BorderStyle=BorderStyle.FixedSingle,DrawMode=DrawMode.OwnerDrawFixed,ItemHeight=30}; private readonly System.Windows.Forms.Timer _timer=new(){Interval=110}; private ProductSuggestionIndex _index=ProductSuggestionEngine.BuildIndex(Array.Empty<ProductSuggestion>()); private List<RankedProductSuggestion> _rows=new(); private readonly Font _tagFont=new("Segoe UI",8F); private bool _disposed; private bool _choosing; private bool _enabled=true;
/// <summary>
/// The Leave check is queued with BeginInvoke so it runs after focus has moved, which keeps the
/// list open when the click that left the box landed on the list itself.
/// </summary>
public FuzzyProductSuggestor(TextBox text){_text=text;_text.AutoCompleteMode=AutoCompleteMode.None;_text.AutoCompleteSource=AutoCompleteSource.None;_text.Parent!.Controls.Add(_list);Position();_list.BringToFront();_timer.Tick+=(_,_)=>{_timer.Stop();Refresh();};_text.TextChanged+=(_,_)=>{if(_choosing||!_enabled)return;_timer.Stop();_timer.Start();};_text.KeyDown+=TextKeyDown;_text.Leave+=(_,_)=>_text.BeginInvoke(new Action(()=>{if(!_list.Focused)Hide();}));_list.MouseClick+=(_,_)=>Pick(_list.SelectedIndex);_list.KeyDown+=(_,e)=>{if(e.KeyCode==Keys.Enter)Pick(_list.SelectedIndex);else if(e.KeyCode==Keys.Escape){Hide();_text.Focus();e.Handled=true;return;}else return;e.Handled=e.SuppressKeyPress=true;};_list.DrawItem+=DrawItem;_text.Disposed+=(_,_)=>Dispose();}
public bool IsReady=>_index.Count>0;public bool IsVisible=>_list.Visible;public string? TopSuggestion=>_rows.FirstOrDefault()?.Name;public bool Enabled{get=>_enabled;set{_enabled=value;if(!_enabled)Hide();}}
public void SetSource(IEnumerable<ProductSuggestion> source)=>_index=ProductSuggestionEngine.BuildIndex(source);
/// <summary>
/// The width is at least the box width and at most 460, limited by the room right of the box less
/// 8; for example, parent 400, Left 100, Width 150 gives max(150, min(460, 292)) = 292, with height
/// for six 30 px rows plus 2.
/// </summary>
public void ShowNow(string query){_choosing=true;_text.Text=query;_text.SelectionStart=_text.TextLength;_choosing=false;_timer.Stop();Refresh();}private void Position(){int parentWidth=_text.Parent?.ClientSize.Width??_text.Width;_list.SetBounds(_text.Left,_text.Bottom+2,Math.Max(_text.Width,Math.Min(460,parentWidth-_text.Left-8)),6*30+2);}
/// <summary>
/// Up to 10 matches are shown and nothing is selected, so Enter before any arrow key reaches Pick
/// with -1 and does nothing.
/// </summary>
private void Refresh(){_rows=ProductSuggestionEngine.Search(_index,_text.Text,10);_list.BeginUpdate();_list.Items.Clear();foreach(var r in _rows)_list.Items.Add(r.Name);_list.EndUpdate();_list.Visible=_rows.Count>0;if(_list.Visible){_list.SelectedIndex=-1;_list.BringToFront();}}
/// <summary>
/// Up can step back to -1, which clears the highlight; Down stops at the last item.
/// </summary>
private void TextKeyDown(object? sender,KeyEventArgs e){if(!_list.Visible||_rows.Count==0)return;if(e.KeyCode==Keys.Down){_list.SelectedIndex=Math.Min(_list.Items.Count-1,_list.SelectedIndex+1);e.Handled=e.SuppressKeyPress=true;}else if(e.KeyCode==Keys.Up){_list.SelectedIndex=Math.Max(-1,_list.SelectedIndex-1);e.Handled=e.SuppressKeyPress=true;}else if(e.KeyCode==Keys.Enter){Pick(_list.SelectedIndex);e.Handled=e.SuppressKeyPress=true;}else if(e.KeyCode==Keys.Escape){Hide();e.Handled=true;}}
/// <summary>
/// When the box is a grid's editing control, the name is also written to the current cell and
/// committed with EndEdit.
/// </summary>
private void Pick(int index){if(index<0||index>=_rows.Count)return;_choosing=true;var name=_rows[index].Name;_text.Text=name;_text.SelectionStart=_text.TextLength;_choosing=false;Hide();var grid=FindParentDataGridView(_text);if(grid?.CurrentCell!=null){grid.CurrentCell.Value=name;grid.EndEdit();}}
private static DataGridView? FindParentDataGridView(Control control){var p=control.Parent;while(p!=null){if(p is DataGridView grid)return grid;p=p.Parent;}return null;}
/// <summary>
/// The name leaves 105 px on the right for a 100 px tag that ends 4 px from the edge; the tag is
/// green-toned for products already in the shop and accent-coloured for catalogue ones, and white
/// on a selected row.
/// </summary>
private void DrawItem(object? sender,DrawItemEventArgs e){if(e.Index<0||e.Index>=_rows.Count)return;e.DrawBackground();var row=_rows[e.Index];bool sel=(e.State&DrawItemState.Selected)!=0;var primary=sel?Color.White:UiKit.TextDark;var primaryBounds=new Rectangle(e.Bounds.Left+8,e.Bounds.Top,e.Bounds.Width-105,e.Bounds.Height);TextRenderer.DrawText(e.Graphics,row.Name,_list.Font,primaryBounds,primary,TextFormatFlags.Left|TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix);var tag=row.IsSaved?"IN SHOP · बना":"CATALOGUE · नया";var tagBounds=new Rectangle(e.Bounds.Right-104,e.Bounds.Top,100,e.Bounds.Height);TextRenderer.DrawText(e.Graphics,tag,_tagFont,tagBounds,sel?Color.White:row.IsSaved?UiKit.Success:UiKit.Accent,TextFormatFlags.Right|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPrefix);e.DrawFocusRectangle();}
private void Hide(){_timer.Stop();_list.Visible=false;}public void Dispose(){if(_disposed)return;_disposed=true;_timer.Dispose();_list.Dispose();_tagFont.Dispose();}
}

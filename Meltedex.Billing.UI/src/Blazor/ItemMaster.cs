/*
 * Builds the whole item catalogue screen by writing the Blazor render tree by hand: a searchable
 * item list on the left, an item form on the right, an action bar, and modal overlays for
 * lifecycle confirmation, HSN search, expiry correction, serial pieces and a serial history.
 * BuildRenderTree lays out the frame and hands each area to a Render method that opens its own
 * region, so every method numbers its sequences from zero without clashing with the others. All
 * the methods read shared component state, chiefly _editing, _mode and _state, and send edits back
 * through handlers such as Set, SetName and SetTax. Overlays appear and vanish only through that
 * state: a field such as _confirm, _story, _expiryFix or _panel being non-null is what makes its
 * panel render.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;
using Labels = Meltedex.Billing.Core.Labels;

namespace Meltedex.Billing.UI.Blazor
{
    // Item catalogue master: the item list on the left, the item form on the right.
    public partial class ItemMaster : ComponentBase, IDisposable
    {
        /// <summary>
        /// Root layout. The title bar, lifecycle dialog and the two-pane body sit inside one
        /// focusable div, and the four overlays come after it. Every handler is created with this
        /// component as the receiver, so once a handler returns, ComponentBase re-renders and the
        /// new state shows on screen.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Each Render helper receives a fixed sequence number and opens a region with it.
            // Sequence numbers must stay constant literals in source order so Blazor's diff can
            // match old and new frames, and a region gives each helper a fresh numbering space.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "app itemmasterapp");
            // tabindex 0 lets the div take keyboard focus, so OnKey receives key presses that
            // bubble up from anything inside it.
            builder.AddAttribute(2, "tabindex", "0");
            builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
            // The captured reference is kept in _root and is refreshed on every render that
            // produces this element.
            builder.AddElementReferenceCapture(4, element => _root = element);
            RenderTitleBar(builder, 5);
            // The lifecycle dialog sits inside the root div, so key presses in it bubble to OnKey
            // like the rest of the form.
            RenderLifecycleConfirm(builder, 6);
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "mbody");
            RenderItemList(builder, 9);
            RenderEditorPane(builder, 10);
            builder.CloseElement();
            builder.CloseElement();
            // These four overlays are written after the root div closes. They are its siblings
            // rather than its children, so their key presses do not bubble up to the root's
            // onkeydown handler.
            RenderHsnFinder(builder, 11);
            RenderExpiryFix(builder, 12);
            RenderSerialPanel(builder, 13);
            RenderSerialStory(builder, 14);
        }

        /// <summary>
        /// Header strip: the screen title, a mode chip, an unsaved marker and the theme toggle, all
        /// inside one region.
        /// </summary>
        private void RenderTitleBar(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "bar");
            builder.OpenElement(2, "h1");
            builder.AddContent(3, Labels.ItemsTitle(Biz));
            builder.CloseElement();
            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "chip");
            // The chip shows only two states: "List" for FormMode.List and "Editing" for every
            // other mode.
            builder.AddContent(6, _mode == FormMode.List ? "List" : "Editing");
            builder.CloseElement();
            // The unsaved marker follows _state alone. It appears once the record is
            // RecState.Edited and disappears as soon as _state leaves that value.
            if (_state == RecState.Edited)
            {
                builder.AddMarkupContent(7, "<span class=\"chip dirty\">● Unsaved</span>");
            }
            builder.AddMarkupContent(8, "<span class=\"sp\"></span>");
            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "class", "tbtn");
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTheme));
            builder.AddMarkupContent(12, "◐");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Confirmation dialog for the retire, restore and delete actions. Which of the three it
        /// shows is chosen by _lifecycleAction, and the heading and main button text come from
        /// LifecycleConfirmTitle and LifecycleConfirmButton.
        /// </summary>
        private void RenderLifecycleConfirm(RenderTreeBuilder builder, int sequence)
        {
            // All three values must be present. _editing supplies the name and code rows and
            // _lifecycle supplies BlockingReasons, so rendering without either would dereference
            // null.
            if (!_showLifecycleConfirm || _editing is null || _lifecycle is null)
            {
                return;
            }

            // Computed once because it drives four choices below: the warning text, which button
            // carries data-modal-default, the danger styling and whether an Enter hint is shown.
            var deleting = _lifecycleAction == ItemLifecycleAction.Delete;
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "scrim");
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseLifecycleConfirm));
            builder.OpenElement(3, "section");
            builder.AddAttribute(4, "class", "askbox");
            builder.AddAttribute(5, "role", "dialog");
            builder.AddAttribute(6, "aria-modal", "true");
            builder.AddAttribute(7, "aria-labelledby", "itemLifecycleTitle");
            // A click inside the dialog box stops here, so it never reaches the scrim's onclick
            // and cannot close the dialog by accident. Only clicks on the dark surround call
            // CloseLifecycleConfirm.
            builder.AddEventStopPropagationAttribute(8, "onclick", true);
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "id", "itemLifecycleTitle");
            builder.AddAttribute(11, "class", "ch");
            builder.AddContent(12, LifecycleConfirmTitle);
            builder.CloseElement();

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "cbody");
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "crow");
            builder.AddMarkupContent(17, "<span>Item</span>");
            builder.OpenElement(18, "b");
            builder.AddAttribute(19, "data-i18n-business-data");
            builder.AddContent(20, _editing.ItemName);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "crow");
            builder.AddMarkupContent(23, "<span>Code</span>");
            builder.OpenElement(24, "b");
            builder.AddAttribute(25, "data-i18n-business-data");
            builder.AddContent(26, _editing.ItemCode);
            builder.CloseElement();
            builder.CloseElement();
            // Three texts, picked in order: Delete gets the permanent-loss warning, Retire
            // explains that history is kept, and any other action falls through to the restore
            // wording.
            if (deleting)
            {
                builder.AddMarkupContent(27, "<div class=\"cwarn\">This item has no stock or saved transaction history. Permanent deletion cannot be undone.</div>");
            }
            else if (_lifecycleAction == ItemLifecycleAction.Retire)
            {
                builder.AddMarkupContent(28, "<div class=\"cwhat\">It will disappear from new bills and purchases. Existing stock, batches, bills and accounts remain safe.</div>");
                // The reasons line appears only for a retire with at least one reason. Two
                // reasons, A and B, would read "Kept because: A, B."
                if (_lifecycle.BlockingReasons.Count > 0)
                {
                    builder.OpenElement(29, "div");
                    builder.AddAttribute(30, "class", "lifecycle-reasons");
                    builder.AddContent(31, "Kept because: ");
                    builder.AddContent(32, string.Join(", ", _lifecycle.BlockingReasons));
                    builder.AddContent(33, ".");
                    builder.CloseElement();
                }
            }
            else
            {
                builder.AddMarkupContent(34, "<div class=\"cwhat\">This item will become available for billing and purchase selection again.</div>");
            }
            builder.CloseElement();

            // Deleting defaults to Cancel; retire/restore defaults to the action.
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "cact");
            builder.OpenElement(37, "button");
            builder.AddAttribute(38, "type", "button");
            builder.AddAttribute(39, "class", "no");
            builder.AddAttribute(40, "data-modal-close");
            if (deleting)
            {
                builder.AddAttribute(41, "data-modal-default");
            }
            builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseLifecycleConfirm));
            builder.AddContent(43, "Cancel ");
            builder.AddMarkupContent(44, "<kbd>Esc</kbd>");
            builder.CloseElement();
            builder.OpenElement(45, "button");
            builder.AddAttribute(46, "type", "button");
            // A delete's main button gets the extra danger class and no Enter hint, matching its
            // Cancel-first default described above.
            builder.AddAttribute(47, "class", deleting ? "go danger" : "go");
            if (!deleting)
            {
                builder.AddAttribute(48, "data-modal-default");
            }
            builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmLifecycleAction));
            builder.AddContent(50, LifecycleConfirmButton);
            if (!deleting)
            {
                builder.AddContent(51, " ");
                builder.AddMarkupContent(52, "<kbd>Enter</kbd>");
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Left pane. The search box, one clickable row per entry in _list, and a footer that
        /// counts shown entries against _total.
        /// </summary>
        private void RenderItemList(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "pane");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "find");
            builder.OpenElement(4, "input");
            builder.AddAttribute(5, "id", "findBox");
            builder.AddAttribute(6, "placeholder", "Find item — name / code (Ctrl+F)");
            builder.AddAttribute(7, "value", _query);
            // Every keystroke stores the new text in _query and calls ReloadList right away. A
            // null value from the event becomes an empty string, so _query is never null.
            builder.AddAttribute(8, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                _query = e.Value?.ToString() ?? string.Empty;
                ReloadList();
            }));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "list2");
            // A for-loop rather than foreach because the row position itself is needed: it is
            // compared with _cur for highlighting and passed to OpenRow.
            for (var index = 0; index < _list.Count; index++)
            {
                var row = _list[index];
                // The loop counter is a single variable shared by every iteration, so each click
                // handler needs its own copy. Without it, every row would open the row at
                // _list.Count, which is past the end of the list.
                var rowIndex = index;
                builder.OpenElement(11, "div");
                // Up to three flags are joined with spaces. The row under the cursor gets "cur",
                // the row whose Id matches the open item gets "open", and a retired row gets
                // "inactive". For example, the cursor row that is also open and active becomes "li
                // cur open ".
                builder.AddAttribute(12, "class", "li " + (rowIndex == _cur ? "cur" : "") + " "
                    + (_editing?.Id == row.Id ? "open" : "") + " " + (row.IsActive ? "" : "inactive"));
                builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { OpenRow(rowIndex); }));
                builder.OpenElement(14, "span");
                builder.AddAttribute(15, "class", "n");
                builder.AddAttribute(16, "data-i18n-business-data");
                builder.AddContent(17, row.ItemName);
                // The search alias goes on its own line under the name, and only when it has
                // visible text. An alias of only spaces is skipped.
                if (!string.IsNullOrWhiteSpace(row.SearchAlias))
                {
                    builder.AddMarkupContent(18, "<br>");
                    builder.OpenElement(19, "span");
                    builder.AddAttribute(20, "class", "subn");
                    builder.AddContent(21, row.SearchAlias);
                    builder.CloseElement();
                }
                builder.CloseElement();
                // Stock rows draw the count from StockForSeller and add the "low" class when IsLow
                // is true. Service rows never show a quantity, only the word "service".
                if (!row.IsService)
                {
                    builder.OpenElement(22, "span");
                    builder.AddAttribute(23, "class", "s " + (IsLow(row) ? "low" : ""));
                    builder.AddContent(24, StockForSeller(row));
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(25, "<span class=\"s dim\">service</span>");
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            // The footer compares the filtered count with _total, for example "Showing 12 of 340
            // items". The singular form is chosen only when _total is exactly 1.
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "listfoot");
            builder.AddContent(28, "Showing ");
            builder.OpenElement(29, "b");
            builder.AddContent(30, _list.Count);
            builder.CloseElement();
            builder.AddContent(31, " of ");
            builder.OpenElement(32, "b");
            builder.AddContent(33, _total);
            builder.CloseElement();
            builder.AddContent(34, " ");
            builder.AddContent(35, _total == 1 ? "item" : "items");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Right pane, stacked top to bottom: notices, the unsaved-changes dialog, the item form or
        /// an empty prompt, then the action bar, which renders in both cases.
        /// </summary>
        private void RenderEditorPane(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "pane");

            if (_notify != null)
            {
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "notify actionnotify");
                builder.OpenElement(4, "span");
                builder.AddContent(5, _notify);
                builder.CloseElement();
                // The shortcut to the entry-list manager appears only when the notice comes from a
                // failed choice field (_choiceErrorField is set) and the host supplies
                // OpenItemEntryLists. Otherwise the notice is plain text.
                if (_choiceErrorField != null && Host?.OpenItemEntryLists != null)
                {
                    builder.OpenElement(6, "button");
                    builder.AddAttribute(7, "type", "button");
                    builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenEntryLists));
                    builder.AddMarkupContent(9, "Manage entry lists · सूची खोलें");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            if (_okMsg != null)
            {
                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", "notify");
                builder.AddAttribute(12, "style", "background:var(--ok)");
                builder.AddContent(13, _okMsg);
                builder.CloseElement();
            }
            // Three-way unsaved-changes prompt, shown while _confirm holds its question text: keep
            // editing, save, or discard.
            if (_confirm != null)
            {
                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "class", "scrim");
                // Clicking the dimmed background does the same as "Keep editing", so a stray click
                // never saves or discards anything.
                builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmKeep));
                builder.OpenElement(17, "div");
                builder.AddAttribute(18, "class", "dlg");
                // Stops clicks inside the dialog from reaching the scrim, so only its three
                // buttons act.
                builder.AddEventStopPropagationAttribute(19, "onclick", true);
                builder.OpenElement(20, "p");
                builder.AddContent(21, _confirm);
                builder.CloseElement();
                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "class", "dlgrow");
                builder.OpenElement(24, "button");
                builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmKeep));
                builder.AddMarkupContent(26, "Keep editing · वापस");
                builder.CloseElement();
                builder.OpenElement(27, "button");
                builder.AddAttribute(28, "class", "save");
                builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmSave));
                builder.AddContent(30, "Save");
                builder.CloseElement();
                builder.OpenElement(31, "button");
                builder.AddAttribute(32, "class", "go");
                builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDiscard));
                builder.AddMarkupContent(34, "Discard · छोड़ें");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "formwrap itemform");
            // The form needs an item to edit. With none open, a static hint takes its place and
            // points to Enter on the list or Ctrl+N.
            if (_editing != null)
            {
                RenderItemForm(builder, 37);
            }
            else
            {
                builder.AddMarkupContent(38, "<div class=\"empty\" style=\"padding:44px 16px;text-align:center;color:var(--dim)\"><div class=\"big\" style=\"font-size:17px;font-weight:600;color:var(--ink)\">Pick an item to edit</div>"
                    + "<div>Press <kbd>Enter</kbd> on the list, or <kbd>Ctrl+N</kbd> for a new one.</div></div>");
            }
            builder.CloseElement();

            // The action bar renders even with no item open, so New, Import and Back to list stay
            // reachable.
            RenderActions(builder, 39);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Builds the body of the item form. Which sections appear depends on whether the item is
        /// saved (Id not 0), is a service, tracks pieces (IsSerial) or batches, and is being made
        /// as a variant.
        /// </summary>
        private void RenderItemForm(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            // The tip banner appears only when UiBusinessLabels.Tip returns visible text for Biz.
            var tip = UiBusinessLabels.Tip(Biz);
            if (!string.IsNullOrWhiteSpace(tip))
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "notify");
                builder.AddAttribute(2, "style", "background:var(--panel2);color:var(--accent)");
                builder.AddMarkupContent(3, "💡 ");
                builder.AddContent(4, tip);
                builder.CloseElement();
            }
            // The stock strip needs saved stock to describe, so new items (Id 0) and services
            // never show it.
            if (_editing.Id != 0 && !_editing.IsService)
            {
                RenderStockStrip(builder, 5);
            }
            // A pending variant copy (_variantSource set) replaces the sibling line. A saved item
            // that is not being copied shows its variants instead.
            if (_variantSource.HasValue)
            {
                RenderNewVariant(builder, 6);
            }
            else if (_editing.Id > 0)
            {
                RenderVariantLine(builder, 7);
            }

            RenderIdentity(builder, 8);

            // A piece-tracked item is counted one by one, so a pack does not apply.
            if (!_editing.IsService && IsSerial)
            {
                builder.OpenElement(9, "div");
                builder.AddAttribute(10, "class", "serialnote");
                builder.AddAttribute(11, "id", "itemPackNotUsed");
                builder.OpenElement(12, "b");
                builder.AddContent(13, L("ItemMaster_PackSetup"));
                builder.CloseElement();
                builder.OpenElement(14, "small");
                builder.AddContent(15, UiLocalizer.Bilingual("Serial_NotUsedByPiece", null));
                builder.CloseElement();
                builder.CloseElement();
            }
            // The piece-tracking note above and the pack setup here have opposite serial
            // conditions, so a stock item shows exactly one of them and a service shows neither.
            if (!_editing.IsService && !IsSerial)
            {
                RenderPackSetup(builder, 16);
            }

            // Pricing and quantity tiers show for every item, services included. The stock section
            // below is only for stock items.
            RenderPricing(builder, 17);
            RenderWholesaleTiers(builder, 18);

            if (!_editing.IsService)
            {
                RenderStock(builder, 19);
            }

            // The status banner is only for saved items. A retired one also gets a line saying it
            // can be restored.
            if (_editing.Id != 0)
            {
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "item-status " + (_editing.IsActive ? "active" : "retired"));
                builder.OpenElement(22, "b");
                builder.AddContent(23, _editing.IsActive ? L("ItemMaster_Active") : "Retired item");
                builder.CloseElement();
                if (!_editing.IsActive)
                {
                    builder.AddMarkupContent(24, "<span>Saved history is kept; restore it to use it on new bills.</span>");
                }
                builder.CloseElement();
            }
            // The batch card appears only when no batch allocation is pending. When
            // NeedsBatchAllocation is true, RenderStock shows the allocation form instead, so the
            // two never appear together.
            if (_editing.Id != 0 && _editing.TrackBatches && !NeedsBatchAllocation)
            {
                RenderBatchCard(builder, 25);
            }
            builder.CloseRegion();
        }

        /// <summary>
        /// Summary strip for a saved stock item: on-hand quantity, stock value (cost-permitted
        /// users only), an inline reorder level, a stock-state badge, and jumps to stock adjustment
        /// and stock entry.
        /// </summary>
        private void RenderStockStrip(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "stockstrip");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "ss");
            builder.AddMarkupContent(4, "<span class=\"sslbl\">In stock · स्टॉक</span>");
            builder.OpenElement(5, "b");
            builder.AddAttribute(6, "class", "ssnum");
            builder.AddContent(7, EditingStockText);
            builder.CloseElement();
            builder.CloseElement();
            // Stock value reveals cost, so it follows the same CanSeeStockCost check as the
            // purchase rate and the batch cost column.
            if (CanSeeStockCost)
            {
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "ss");
                builder.AddMarkupContent(10, "<span class=\"sslbl\">Stock value · मूल्य</span>");
                builder.OpenElement(11, "b");
                builder.AddAttribute(12, "class", "ssnum");
                builder.AddContent(13, Money(EditingStockValue));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "ss");
            builder.AddMarkupContent(16, "<label class=\"sslbl\" for=\"itemStripReorder\">Reorder at · कम होने पर</label>");
            builder.OpenElement(17, "span");
            builder.AddAttribute(18, "class", "ssreorder");
            builder.OpenElement(19, "input");
            builder.AddAttribute(20, "id", "itemStripReorder");
            builder.AddAttribute(21, "class", "num");
            builder.AddAttribute(22, "inputmode", "decimal");
            builder.AddAttribute(23, "data-min", "0");
            builder.AddAttribute(24, "data-decimals", "3");
            // This input sits outside any disabled fieldset, so it must lock itself in list mode
            // the same way the fieldsets do.
            builder.AddAttribute(25, "disabled", _mode == FormMode.List);
            builder.AddAttribute(26, "value", _editing.ReorderLevel);
            // Writes the same _editing.ReorderLevel as the reorder field in the stock section.
            // After the re-render both inputs show the value typed in either one.
            builder.AddAttribute(27, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { Set(() => _editing.ReorderLevel = Dec(e)); }));
            builder.CloseElement();
            builder.OpenElement(28, "span");
            builder.AddAttribute(29, "class", "ssunit");
            builder.AddContent(30, StockUnitLabel);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "ss ssflag");
            builder.OpenElement(33, "span");
            builder.AddAttribute(34, "class", "badge " + StockStateBadge);
            builder.AddContent(35, StockStateText);
            builder.CloseElement();
            builder.OpenElement(36, "span");
            builder.AddAttribute(37, "class", "ssgo");
            builder.OpenElement(38, "button");
            builder.AddAttribute(39, "type", "button");
            builder.AddAttribute(40, "class", "tb");
            builder.AddAttribute(41, "id", "itemGoAdjust");
            // Leaves this screen for stock correction through GoAdjustStock. Stock is not edited
            // directly here.
            builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoAdjustStock));
            builder.AddAttribute(43, "title", "Correct this item's stock · स्टॉक सुधार");
            builder.AddMarkupContent(44, "⚖ Adjust stock");
            builder.CloseElement();
            builder.OpenElement(45, "button");
            builder.AddAttribute(46, "type", "button");
            builder.AddAttribute(47, "class", "tb");
            builder.AddAttribute(48, "id", "itemGoCount");
            // Jumps to the "stockcount" screen through GoTo for counting or entering stock.
            builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { GoTo("stockcount"); }));
            builder.AddAttribute(50, "title", "Enter or count stock · स्टॉक एंट्री");
            builder.AddMarkupContent(51, "▦ Stock entry");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Form for creating a variant of _variantSourceName. It holds the new bill name, up to
        /// five rows of what differs, value suggestions under each row, and a note when prices were
        /// copied from the source.
        /// </summary>
        private void RenderNewVariant(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "fieldset");
            builder.AddAttribute(1, "class", "fset variantset");
            builder.OpenElement(2, "legend");
            builder.AddAttribute(3, "class", "fleg");
            builder.AddContent(4, "New variant of ");
            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "data-i18n-business-data");
            builder.AddContent(7, _variantSourceName);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "variantpreview");
            builder.AddMarkupContent(10, "<label for=\"variantBillName\">Name on bill</label>");
            builder.OpenElement(11, "input");
            builder.AddAttribute(12, "id", "variantBillName");
            builder.AddAttribute(13, "value", _editing.ItemName);
            // Uses SetName, the same handler as the main name field, so the bill name here and the
            // identity section's name stay one value.
            builder.AddAttribute(14, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, SetName));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(15, "table");
            builder.AddAttribute(16, "class", "variantrows");
            builder.OpenElement(17, "thead");
            builder.OpenElement(18, "tr");
            builder.AddMarkupContent(19, "<th>What is different?</th>");
            builder.AddMarkupContent(20, "<th>New item</th>");
            // When the source is already grouped, its own values are not asked for again. The
            // third column is dropped from the header and from every row.
            if (!_variantSourceGrouped)
            {
                builder.AddMarkupContent(21, "<th>Existing item</th>");
            }
            builder.AddMarkupContent(22, "<th></th>");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(23, "tbody");
            // Each row object is captured by its handlers, so typing in a row changes that
            // VariantRow in _variantRows directly.
            foreach (var row in _variantRows)
            {
                var variantRow = row;
                builder.OpenElement(24, "tr");
                builder.OpenElement(25, "td");
                builder.OpenElement(26, "input");
                builder.AddAttribute(27, "class", "variantname");
                builder.AddAttribute(28, "list", "variantNames");
                builder.AddAttribute(29, "value", variantRow.Name);
                // The length limits (30 for a detail name, 40 for a value) are set only on the
                // input elements, so the browser enforces them as the user types.
                builder.AddAttribute(30, "maxlength", 30);
                builder.AddAttribute(31, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                {
                    SetVariant(() => variantRow.Name = e.Value?.ToString() ?? string.Empty);
                }));
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(32, "td");
                builder.OpenElement(33, "input");
                builder.AddAttribute(34, "class", "variantvalue");
                builder.AddAttribute(35, "value", variantRow.Value);
                builder.AddAttribute(36, "maxlength", 40);
                builder.AddAttribute(37, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                {
                    SetVariant(() => variantRow.Value = e.Value?.ToString() ?? string.Empty);
                }));
                builder.CloseElement();
                builder.CloseElement();
                if (!_variantSourceGrouped)
                {
                    builder.OpenElement(38, "td");
                    builder.OpenElement(39, "input");
                    builder.AddAttribute(40, "class", "variantsource");
                    builder.AddAttribute(41, "value", variantRow.SourceValue);
                    builder.AddAttribute(42, "maxlength", 40);
                    // Typing into the existing-item value marks it as typed by hand and clears
                    // SourceAuto, which also removes the "from its name" label beside it.
                    builder.AddAttribute(43, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                    {
                        SetVariant(() =>
                        {
                            variantRow.SourceValue = e.Value?.ToString() ?? string.Empty;
                            variantRow.SourceTyped = true;
                            variantRow.SourceAuto = false;
                        });
                    }));
                    builder.CloseElement();
                    if (variantRow.SourceAuto)
                    {
                        builder.AddMarkupContent(44, "<span class=\"variantauto\">from its name</span>");
                    }
                    builder.CloseElement();
                }
                builder.OpenElement(45, "td");
                // The remove button appears only while two or more rows exist, so the table always
                // keeps at least one row.
                if (_variantRows.Count > 1)
                {
                    builder.OpenElement(46, "button");
                    builder.AddAttribute(47, "type", "button");
                    builder.AddAttribute(48, "class", "tb");
                    builder.AddAttribute(49, "title", "Remove this detail");
                    builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                    {
                        SetVariant(() => _variantRows.Remove(variantRow));
                    }));
                    builder.AddMarkupContent(51, "✕");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                // Value chips apply to the row directly above them.
                var knownValues = ItemVariants.SuggestedValues(variantRow.Name, _variantKnownAttributes);
                // Suggestions come from ItemVariants.SuggestedValues for this row's detail name. A
                // row with no known values gets no chip line at all.
                if (knownValues.Count > 0)
                {
                    builder.OpenElement(52, "tr");
                    builder.OpenElement(53, "td");
                    builder.AddAttribute(54, "colspan", "4");
                    builder.OpenElement(55, "div");
                    builder.AddAttribute(56, "class", "variantvalues");
                    builder.AddAttribute(57, "aria-label", "Suggestions for new item");
                    builder.AddMarkupContent(58, "<span>New item · or type your own:</span>");
                    foreach (var value in knownValues)
                    {
                        var suggestion = value;
                        builder.OpenElement(59, "button");
                        builder.AddAttribute(60, "type", "button");
                        builder.AddAttribute(61, "class", "variantvaluechip");
                        builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                        {
                            // A chip overwrites the row's Value with the suggestion exactly as
                            // shown. Any text already typed there is replaced.
                            SetVariant(() => variantRow.Value = suggestion);
                        }));
                        builder.AddContent(63, suggestion);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            builder.CloseElement();

            // The add button disappears once five rows exist, which caps a variant at five
            // differing details.
            if (_variantRows.Count < 5)
            {
                builder.OpenElement(64, "button");
                builder.AddAttribute(65, "type", "button");
                builder.AddAttribute(66, "class", "variantadd");
                builder.AddAttribute(67, "id", "variantAddDetail");
                builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                {
                    SetVariant(() => _variantRows.Add(new VariantRow()));
                }));
                builder.AddContent(69, "+ Add another detail");
                builder.CloseElement();
            }

            // One shared datalist feeds every detail-name input through list="variantNames", so
            // each row offers the same suggested names.
            builder.OpenElement(70, "datalist");
            builder.AddAttribute(71, "id", "variantNames");
            foreach (var name in ItemVariants.SuggestedNames)
            {
                builder.OpenElement(72, "option");
                builder.AddAttribute(73, "value", name);
                builder.CloseElement();
            }
            builder.CloseElement();

            // Read once into a local because it is both tested and printed. A null summary means
            // no copy note is shown.
            var copiedSummary = CopiedPricesSummary;
            if (copiedSummary != null)
            {
                builder.OpenElement(74, "div");
                builder.AddAttribute(75, "class", "variantcopied");
                builder.AddAttribute(76, "id", "variantCopiedPrices");
                builder.OpenElement(77, "span");
                builder.OpenElement(78, "b");
                builder.AddContent(79, "Prices copied from ");
                builder.OpenElement(80, "span");
                builder.AddAttribute(81, "data-i18n-business-data");
                builder.AddContent(82, _variantSourceName);
                builder.CloseElement();
                builder.AddContent(83, ".");
                builder.CloseElement();
                builder.AddContent(84, " ");
                builder.AddContent(85, copiedSummary);
                builder.AddContent(86, ". Check them for this variant.");
                builder.CloseElement();
                builder.OpenElement(87, "button");
                builder.AddAttribute(88, "type", "button");
                builder.AddAttribute(89, "id", "variantCheckPrices");
                builder.AddAttribute(90, "class", "abtn piecesbtn");
                builder.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CheckCopiedPrices));
                builder.AddMarkupContent(92, "Check prices ↓");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Bar under a saved item listing its variant details and its siblings. Each sibling chip
        /// opens that item, and a button starts a new variant.
        /// </summary>
        private void RenderVariantLine(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "variantline");
            builder.AddMarkupContent(2, "<span class=\"variantlabel\">Variants</span>");
            // The item's own details are described only when the parse gives at least one entry. A
            // null or empty result skips the "This one:" text.
            var mine = ItemVariants.Parse(_editing.VariantAttributes);
            if (mine != null && mine.Count > 0)
            {
                builder.OpenElement(3, "span");
                builder.AddAttribute(4, "class", "variantmine");
                builder.AddAttribute(5, "data-i18n-business-data");
                builder.AddContent(6, "This one: ");
                builder.AddContent(7, ItemVariants.Describe(mine));
                builder.CloseElement();
            }
            // Each sibling chip shows its label and stock and opens through OpenBarcodeItem with
            // the sibling's Id. The copy into sib makes each handler keep its own sibling.
            foreach (var sibling in _siblings)
            {
                var sib = sibling;
                builder.OpenElement(8, "button");
                builder.AddAttribute(9, "type", "button");
                builder.AddAttribute(10, "class", "variantchip");
                builder.AddAttribute(11, "title", "Open this variant");
                builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { OpenBarcodeItem(sib.Id); }));
                builder.OpenElement(13, "span");
                builder.AddAttribute(14, "data-i18n-business-data");
                builder.AddContent(15, VariantLabel(sib));
                builder.CloseElement();
                builder.AddContent(16, " ");
                builder.OpenElement(17, "small");
                builder.AddContent(18, "stock ");
                builder.AddContent(19, StockText(sib));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(20, "button");
            builder.AddAttribute(21, "type", "button");
            builder.AddAttribute(22, "class", "variantadd");
            builder.AddAttribute(23, "id", "itemAddVariant");
            // Making a variant creates a new item, so it follows the Items Create permission, not
            // Edit.
            builder.AddAttribute(24, "disabled", !Session.Can("Items", PermissionAction.Create));
            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddVariant));
            builder.AddContent(26, "+ Add variant");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Small accept tick placed beside a field that holds a pending suggestion. field names the
        /// suggestion both for the check and for AcceptSuggestion.
        /// </summary>
        private void RenderSuggestionTick(RenderTreeBuilder builder, int sequence, string field, string ariaLabel)
        {
            // With nothing pending for this field, no region opens at all, so the field renders
            // without the tick.
            if (!IsSuggestionPending(field))
            {
                return;
            }

            builder.OpenRegion(sequence);
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", "button");
            builder.AddAttribute(2, "class", "suggesttick");
            builder.AddAttribute(3, "title", "Accept suggestion · सुझाव सही है");
            builder.AddAttribute(4, "aria-label", ariaLabel);
            // The field name is a method parameter, so the handler sees the value this particular
            // call was given.
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { AcceptSuggestion(field); }));
            builder.AddMarkupContent(6, "✓");
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Identity block: code, name, alias, category, optional dosage form, unit and barcode in
        /// one grid, followed by the service checkbox.
        /// </summary>
        private void RenderIdentity(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "fieldset");
            builder.AddAttribute(1, "class", "fset");
            // A disabled fieldset disables every form control inside it, so list mode locks all
            // these fields with this one attribute.
            builder.AddAttribute(2, "disabled", _mode == FormMode.List);
            builder.OpenElement(3, "legend");
            builder.AddAttribute(4, "class", "fleg");
            builder.AddContent(5, L("ItemMaster_Identity"));
            builder.CloseElement();

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "fgrid basicgrid");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "f codefield");
            builder.OpenElement(10, "label");
            builder.AddContent(11, L("ItemMaster_ItemCode"));
            builder.CloseElement();
            builder.OpenElement(12, "input");
            builder.AddAttribute(13, "id", "itemCode");
            builder.AddAttribute(14, "value", _editing.ItemCode);
            builder.AddAttribute(15, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { Set((string v) => _editing.ItemCode = v, e); }));
            // The code input is always disabled, so users cannot type into it and its oninput
            // handler never fires.
            builder.AddAttribute(16, "disabled");
            builder.CloseElement();
            builder.CloseElement();

            RenderNameField(builder, 17);
            RenderAliasAndCategory(builder, 18);
            RenderDosageAndUnit(builder, 19);
            RenderBarcodeField(builder, 20);
            builder.CloseElement();

            // Service tick — a service item has no stock, no batches, no pack.
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "chkrow servicecheck");
            builder.OpenElement(23, "input");
            builder.AddAttribute(24, "id", "serviceKind");
            builder.AddAttribute(25, "type", "checkbox");
            builder.AddAttribute(26, "checked", _editing.IsService);
            // A checkbox change event carries a bool, so the cast holds. Ticking it through Set
            // changes the IsService checks that hide pack, stock and batch sections.
            builder.AddAttribute(27, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { Set(() => _editing.IsService = (bool)e.Value!); }));
            builder.CloseElement();
            builder.OpenElement(28, "label");
            builder.AddAttribute(29, "for", "serviceKind");
            builder.AddContent(30, L("ItemMaster_Service"));
            builder.CloseElement();
            if (_editing.IsService)
            {
                builder.OpenElement(31, "span");
                builder.AddAttribute(32, "class", "hint");
                builder.AddContent(33, L("ItemMaster_ServiceHelp"));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Name input with two kinds of suggestion: a local dropdown (_nameSuggestions) and the
        /// online catalogue picker, which is passed the current name as its query.
        /// </summary>
        private void RenderNameField(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "f itemnamefield");
            builder.OpenElement(2, "label");
            builder.AddAttribute(3, "for", "itemName");
            builder.AddContent(4, L("ItemMaster_Name"));
            builder.AddContent(5, " ");
            builder.AddMarkupContent(6, "<span class=\"req\">*</span>");
            builder.CloseElement();

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "namesuggestwrap");
            builder.OpenElement(9, "input");
            builder.AddAttribute(10, "id", "itemName");
            builder.AddAttribute(11, "class", ErrorClass("itemName"));
            // Both aria values follow FieldError("itemName"). When there is no error,
            // aria-describedby gets null, and Blazor leaves an attribute with a null value out of
            // the markup.
            builder.AddAttribute(12, "aria-invalid", FieldError("itemName") != null ? "true" : "false");
            builder.AddAttribute(13, "aria-describedby", FieldError("itemName") != null ? "itemNameError" : null);
            builder.AddAttribute(14, "value", _editing.ItemName);
            builder.AddAttribute(15, "autocomplete", "off");
            builder.AddAttribute(16, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, SetName));
            builder.AddAttribute(17, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, ShowNameSuggestions));
            builder.AddAttribute(18, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, HideNameSuggestions));
            builder.AddAttribute(19, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnNameKey));
            // Arrow, Enter and Escape presses handled by OnNameKey stop here, so the root OnKey
            // handler does not act on them as well.
            builder.AddEventStopPropagationAttribute(20, "onkeydown", true);
            builder.CloseElement();
            builder.AddContent(21, ErrorMessage("itemName"));
            // The online picker is disabled for saved items (Id not 0), so catalogue lookups by
            // name are only offered while creating an item.
            builder.OpenComponent<CatalogOnlinePicker>(22);
            builder.AddComponentParameter(23, "Query", _editing.ItemName);
            builder.AddComponentParameter(24, "Disabled", _editing.Id != 0);
            builder.AddComponentParameter(25, "Selected", EventCallback.Factory.Create<Meltedex.Billing.Services.CatalogLookup.CatalogLookupItem>(this, PickOnlineSuggestion));
            builder.CloseComponent();

            // The dropdown needs both the open flag and at least one suggestion. An empty list
            // renders nothing, even while the flag is set.
            if (_nameSuggestOpen && _nameSuggestions.Count > 0)
            {
                builder.OpenElement(26, "div");
                builder.AddAttribute(27, "id", "itemNameSuggestions");
                builder.AddAttribute(28, "class", "namesuggest");
                builder.AddAttribute(29, "role", "listbox");
                for (var si = 0; si < _nameSuggestions.Count; si++)
                {
                    var suggestion = _nameSuggestions[si];
                    // A per-iteration copy of the loop counter, so each option's id ends with its
                    // own position, for example itemNameSuggestion-2.
                    var suggestionIndex = si;
                    builder.OpenElement(30, "button");
                    builder.AddAttribute(31, "id", "itemNameSuggestion-" + suggestionIndex);
                    builder.AddAttribute(32, "type", "button");
                    builder.AddAttribute(33, "role", "option");
                    // The active option matches _nameSuggestIndex, the keyboard highlight. It gets
                    // both aria-selected and the "active" class.
                    builder.AddAttribute(34, "aria-selected", suggestionIndex == _nameSuggestIndex);
                    builder.AddAttribute(35, "class", suggestionIndex == _nameSuggestIndex ? "active" : "");
                    // mousedown fires before the input's blur, so the pick runs before
                    // HideNameSuggestions, which is wired to that blur. A click handler would fire
                    // only after the blur.
                    builder.AddAttribute(36, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, () => { PickName(suggestion); }));
                    builder.OpenElement(37, "span");
                    builder.AddAttribute(38, "data-i18n-business-data");
                    builder.AddContent(39, suggestion.Name);
                    builder.CloseElement();
                    // Saved items are tagged as saved and show no catalogue summary. Other entries
                    // show a summary only when they carry Catalogue data.
                    if (suggestion.IsSaved)
                    {
                        builder.AddMarkupContent(40, "<small>✓ saved · अपना माल</small>");
                    }
                    else if (suggestion.Catalogue != null)
                    {
                        builder.OpenElement(41, "small");
                        builder.AddContent(42, CatalogueSummary(suggestion.Catalogue));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Search alias and category. The category select can also grow an inline "new category"
        /// entry, shown while _addingCategory is true.
        /// </summary>
        private void RenderAliasAndCategory(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "f");
            builder.OpenElement(2, "label");
            builder.AddContent(3, L("ItemMaster_SearchAlias"));
            builder.CloseElement();
            builder.OpenElement(4, "div");
            // SuggestionClass styles the wrapper, and RenderSuggestionTick adds the tick, for the
            // suggestion named "Alias".
            builder.AddAttribute(5, "class", SuggestionClass("Alias"));
            builder.OpenElement(6, "input");
            builder.AddAttribute(7, "id", "itemAlias");
            builder.AddAttribute(8, "value", _editing.SearchAlias);
            builder.AddAttribute(9, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, SetAlias));
            builder.AddAttribute(10, "title", _editing.SearchAlias);
            builder.CloseElement();
            RenderSuggestionTick(builder, 11, "Alias", "Accept suggested search name");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "f");
            builder.OpenElement(14, "label");
            builder.AddContent(15, L("ItemMaster_Category"));
            builder.CloseElement();
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", SuggestionClass("Category"));
            builder.OpenElement(18, "select");
            builder.AddAttribute(19, "id", "itemCategory");
            // A blank _categoryText shows DefaultCategoryName as the selected value, so the select
            // never lands on a value it has no option for.
            builder.AddAttribute(20, "value", string.IsNullOrWhiteSpace(_categoryText) ? DefaultCategoryName : _categoryText);
            builder.AddAttribute(21, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetCategory));
            // Keying the select on _addingCategory makes Blazor rebuild the element whenever the
            // inline entry opens or closes. The browser's own pick, for example the "+ New
            // category" option, is dropped and the value attribute is applied again.
            builder.SetKey(_addingCategory);
            // A current category missing from _categoryChoices still gets an option, so it stays
            // selected. The match ignores case: "snacks" against a choice "Snacks" counts as
            // present and adds no extra option.
            if (!string.IsNullOrWhiteSpace(_categoryText) && !_categoryChoices.Contains(_categoryText, StringComparer.OrdinalIgnoreCase))
            {
                builder.OpenElement(22, "option");
                builder.AddAttribute(23, "value", _categoryText);
                builder.AddContent(24, _categoryText);
                builder.CloseElement();
            }
            foreach (var category in _categoryChoices)
            {
                builder.OpenElement(25, "option");
                builder.AddAttribute(26, "value", category);
                builder.AddContent(27, category);
                builder.CloseElement();
            }
            // The create option uses the sentinel value __new_category__. It is offered only with
            // Items Edit permission.
            if (Session.Can("Items", PermissionAction.Edit))
            {
                builder.OpenElement(28, "option");
                builder.AddAttribute(29, "value", "__new_category__");
                builder.AddContent(30, "+ New category");
                builder.CloseElement();
            }
            builder.CloseElement();
            RenderSuggestionTick(builder, 31, "Category", "Accept suggested category");
            builder.CloseElement();

            if (_addingCategory)
            {
                // The inline entry keeps Enter/Escape away from the page's own shortcuts.
                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "style", "display:flex;gap:6px;margin-top:5px;align-items:center");
                builder.OpenElement(34, "input");
                builder.AddAttribute(35, "id", "newItemCategory");
                builder.AddAttribute(36, "aria-label", "New category");
                builder.AddAttribute(37, "placeholder", "Category name");
                builder.AddAttribute(38, "maxlength", "80");
                builder.AddAttribute(39, "style", "flex:1;min-width:0;height:28px;min-height:28px;padding:2px 6px;font-size:13px");
                builder.AddEventStopPropagationAttribute(40, "onkeydown", true);
                builder.AddAttribute(41, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e =>
                {
                    if (e.Key == "Enter") AddCategory();
                    else if (e.Key == "Escape") CancelCategory();
                }));
                // A two-way binding on input: FormatValue writes _newCategory into the field, the
                // binder stores each keystroke back, and SetUpdatesAttributeName tells the
                // renderer that this event changes "value", so the diff keeps the field and the
                // state matched.
                builder.AddAttribute(42, "value", BindConverter.FormatValue(_newCategory));
                builder.AddAttribute(43, "oninput", EventCallback.Factory.CreateBinder(this, value => _newCategory = value, _newCategory));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.OpenElement(44, "button");
                builder.AddAttribute(45, "id", "addItemCategory");
                builder.AddAttribute(46, "type", "button");
                builder.AddAttribute(47, "style", "height:28px;min-height:28px;padding:2px 8px");
                builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddCategory));
                builder.AddContent(49, "Add");
                builder.CloseElement();
                builder.OpenElement(50, "button");
                builder.AddAttribute(51, "id", "cancelItemCategory");
                builder.AddAttribute(52, "type", "button");
                builder.AddAttribute(53, "style", "height:28px;min-height:28px;padding:2px 8px");
                builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelCategory));
                builder.AddContent(55, "Cancel");
                builder.CloseElement();
                builder.CloseElement();
                // _categoryError is shown as an alert under the inline entry, and only while the
                // entry is open.
                if (_categoryError != null)
                {
                    builder.OpenElement(56, "span");
                    builder.AddAttribute(57, "role", "alert");
                    builder.AddContent(58, _categoryError);
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Optional pharma dosage form, then the required loose unit with its error state and
        /// suggestion tick.
        /// </summary>
        private void RenderDosageAndUnit(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            // Pharma dosage form — offered only when pharma is enabled.
            if (IsPharma)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "f");
                builder.AddMarkupContent(2, "<label>Dosage form · दवा का रूप</label>");
                builder.OpenElement(3, "select");
                builder.AddAttribute(4, "id", "itemDosageForm");
                builder.AddAttribute(5, "value", _editing.DosageForm);
                builder.AddAttribute(6, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetDosageForm));
                builder.OpenElement(7, "option");
                builder.AddAttribute(8, "value");
                builder.AddMarkupContent(9, "— none · कोई नहीं —");
                builder.CloseElement();
                // A stored dosage form that is not in the current choices gets its own option,
                // compared ignoring case, so the saved value stays visible.
                if (!string.IsNullOrWhiteSpace(_editing.DosageForm)
                    && !_dosageFormChoices.Contains(_editing.DosageForm, StringComparer.OrdinalIgnoreCase))
                {
                    builder.OpenElement(10, "option");
                    builder.AddAttribute(11, "value", _editing.DosageForm);
                    builder.AddContent(12, _editing.DosageForm);
                    builder.CloseElement();
                }
                foreach (var form in _dosageFormChoices)
                {
                    builder.OpenElement(13, "option");
                    builder.AddAttribute(14, "value", form);
                    builder.AddContent(15, form);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "f");
            builder.OpenElement(18, "label");
            builder.AddContent(19, L("ItemMaster_LooseUnit"));
            builder.AddContent(20, " ");
            builder.AddMarkupContent(21, "<span class=\"req\">*</span>");
            builder.CloseElement();
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", SuggestionClass("Unit"));
            builder.OpenElement(24, "select");
            builder.AddAttribute(25, "id", "itemUnit");
            builder.AddAttribute(26, "class", ErrorClass("itemUnit"));
            builder.AddAttribute(27, "aria-invalid", FieldError("itemUnit") != null ? "true" : "false");
            builder.AddAttribute(28, "aria-describedby", FieldError("itemUnit") != null ? "itemUnitError" : null);
            // Bound to the unit's Id. A PrimaryUnitId of 0 matches only the disabled placeholder,
            // which is why that option uses the value "0".
            builder.AddAttribute(29, "value", _editing.PrimaryUnitId);
            builder.AddAttribute(30, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetUnit));
            builder.OpenElement(31, "option");
            // The placeholder is disabled, so it can be shown but never chosen again once a real
            // unit has been picked.
            builder.AddAttribute(32, "value", "0");
            builder.AddAttribute(33, "disabled");
            builder.AddMarkupContent(34, "— select · चुनें —");
            builder.CloseElement();
            // Each option shows symbol and name, for example "kg — Kilogram", while its value is
            // the unit Id.
            foreach (var unit in UnitChoices)
            {
                builder.OpenElement(35, "option");
                builder.AddAttribute(36, "value", unit.Id);
                builder.AddContent(37, unit.Symbol);
                builder.AddMarkupContent(38, " — ");
                builder.AddContent(39, unit.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddContent(40, ErrorMessage("itemUnit"));
            RenderSuggestionTick(builder, 41, "Unit", "Accept suggested unit");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Barcode input plus a barcode-mode catalogue picker. Below them, a note reports what the
        /// last scan did, or gives help text.
        /// </summary>
        private void RenderBarcodeField(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            // Barcode — drives the scanner matching.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "f");
            builder.OpenElement(2, "label");
            builder.AddContent(3, BarcodeCaption);
            builder.CloseElement();
            builder.OpenElement(4, "input");
            builder.AddAttribute(5, "id", "itemBarcode");
            builder.AddAttribute(6, "data-guard-typing");
            builder.AddAttribute(7, "value", _editing.Barcode);
            builder.AddAttribute(8, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, BarcodeInput));
            builder.AddAttribute(9, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, CheckBarcode));
            builder.AddAttribute(10, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, BarcodeKey));
            // Key presses handled by BarcodeKey stop here, so a scanner's trailing Enter does not
            // also reach the root OnKey handler.
            builder.AddEventStopPropagationAttribute(11, "onkeydown", true);
            builder.CloseElement();
            builder.OpenComponent<CatalogOnlinePicker>(12);
            builder.AddComponentParameter(13, "BarcodeMode", true);
            builder.AddComponentParameter(14, "CurrentName", _editing.ItemName);
            // Like the name picker, barcode lookups are only enabled while the item is unsaved (Id
            // 0).
            builder.AddComponentParameter(15, "Disabled", _editing.Id != 0);
            builder.AddComponentParameter(16, "Selected", EventCallback.Factory.Create<Meltedex.Billing.Services.CatalogLookup.CatalogLookupItem>(this, PickBarcodeSuggestion));
            // When a scan matches an item that already exists, the picker reports its Id and
            // OpenBarcodeItem opens that item.
            builder.AddComponentParameter(17, "ExistingSelected", EventCallback.Factory.Create<int>(this, OpenBarcodeItem));
            // The captured picker is kept in _barcodePicker so other handlers on this screen can
            // use it. It is reassigned on each render.
            builder.AddComponentReferenceCapture(18, picker => _barcodePicker = (CatalogOnlinePicker)picker);
            builder.CloseComponent();

            // Say plainly what just happened to a scan.
            if (_barcodeLinkResult is BarcodeLinkResult.AddedPiece or BarcodeLinkResult.AlreadyPiece)
            {
                // The scan note is chosen in this order: a linked or already-present piece, a
                // one-piece QR, a product code taken from a link, the scan-pieces hint, and
                // finally plain help.
                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "barcodelinknote");
                builder.AddAttribute(21, "id", "barcodeLinkNote");
                builder.AddAttribute(22, "role", "status");
                builder.OpenElement(23, "span");
                builder.AddMarkupContent(24, "✓ ");
                builder.AddContent(25, _barcodeLinkSerial);
                builder.AddContent(26, " ");
                builder.AddContent(27, _barcodeLinkResult == BarcodeLinkResult.AlreadyPiece ? "is already in the pieces." : "added as a piece.");
                builder.CloseElement();
                builder.OpenElement(28, "button");
                builder.AddAttribute(29, "type", "button");
                builder.AddAttribute(30, "id", "barcodeScanMore");
                builder.AddAttribute(31, "class", "abtn piecesbtn");
                builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenOpeningPanel));
                builder.AddMarkupContent(33, "▥ Scan more pieces");
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (_barcodeLinkResult == BarcodeLinkResult.NotBarcode)
            {
                builder.AddMarkupContent(34, "<span class=\"hint barcodelinkwarn\" id=\"barcodeLinkNote\" role=\"status\">This QR is for one piece, not a barcode. Scan the barcode on the box.</span>");
            }
            else if (_barcodeLinkResult == BarcodeLinkResult.ProductCode)
            {
                builder.AddMarkupContent(35, "<span class=\"hint\">Product code taken from the link.</span>");
            }
            else if (ShowScanPiecesLink)
            {
                builder.OpenElement(36, "span");
                builder.AddAttribute(37, "class", "hint scanpieceshint");
                builder.AddAttribute(38, "id", "barcodeScanPiecesHint");
                // The hint wording switches to phones for IMEI tracking. The button below opens
                // piece scanning from the barcode.
                builder.AddContent(39, L(IsImei ? "ItemMaster_BarcodeHelpPhones" : "ItemMaster_BarcodeHelpPieces"));
                builder.OpenElement(40, "button");
                builder.AddAttribute(41, "type", "button");
                builder.AddAttribute(42, "id", "barcodeScanPieces");
                // "ready" is added once at least one piece is waiting in _openingPieces, the same
                // rule the serial line and action-bar button use.
                builder.AddAttribute(43, "class", "abtn piecesbtn " + (_openingPieces.Count > 0 ? "ready" : ""));
                builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ScanPiecesFromBarcode));
                builder.AddMarkupContent(45, "▥ ");
                builder.AddContent(46, IsSerial ? ScanButtonText : "Scan pieces");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(47, "span");
                builder.AddAttribute(48, "class", "hint");
                builder.AddContent(49, L("ItemMaster_BarcodeHelp"));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseRegion();
        }

        // Pack setup — for items sold by a pack whose contents are counted.
        private void RenderPackSetup(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "details");
            builder.AddAttribute(1, "class", "masterfold");
            // The fold starts open when ShouldOpenPackSetup is true. Otherwise only the summary
            // and PackSetupStatus show until the user expands it.
            builder.AddAttribute(2, "open", ShouldOpenPackSetup);
            builder.OpenElement(3, "summary");
            builder.OpenElement(4, "span");
            builder.AddContent(5, L("ItemMaster_PackSetup"));
            builder.CloseElement();
            builder.OpenElement(6, "small");
            builder.AddContent(7, PackSetupStatus);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(8, "fieldset");
            builder.AddAttribute(9, "class", "fset");
            builder.AddAttribute(10, "disabled", _mode == FormMode.List);
            builder.AddMarkupContent(11, "<div class=\"masterhelp\">Use only when one pack contains multiple sale units, e.g. 1 strip = 10 tablets. · जैसे 1 स्ट्रिप = 10 गोली।</div>");
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "fgrid");

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "f");
            builder.OpenElement(16, "label");
            builder.AddContent(17, L("ItemMaster_PackName"));
            builder.CloseElement();
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", SuggestionClass("PackName"));
            builder.OpenElement(20, "select");
            builder.AddAttribute(21, "id", "itemPack");
            builder.AddAttribute(22, "class", ErrorClass("itemPack"));
            builder.AddAttribute(23, "aria-invalid", FieldError("itemPack") != null ? "true" : "false");
            builder.AddAttribute(24, "aria-describedby", FieldError("itemPack") != null ? "itemPackError" : null);
            // Bound to the pack name text. The empty value matches the "none" option, so an item
            // without a pack shows "— none —".
            builder.AddAttribute(25, "value", _editing.PackName);
            builder.AddAttribute(26, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetPack));
            builder.OpenElement(27, "option");
            builder.AddAttribute(28, "value");
            builder.AddMarkupContent(29, "— none · कोई नहीं —");
            builder.CloseElement();
            // A saved pack name missing from _packNames gets its own option, with a
            // case-insensitive match, so an old pack name stays selected.
            if (!string.IsNullOrWhiteSpace(_editing.PackName)
                && !_packNames.Contains(_editing.PackName, StringComparer.OrdinalIgnoreCase))
            {
                builder.OpenElement(30, "option");
                builder.AddAttribute(31, "value", _editing.PackName);
                builder.AddContent(32, _editing.PackName);
                builder.CloseElement();
            }
            foreach (var grade in _packNames)
            {
                builder.OpenElement(33, "option");
                builder.AddAttribute(34, "value", grade);
                builder.AddContent(35, grade);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddContent(36, ErrorMessage("itemPack"));
            RenderSuggestionTick(builder, 37, "PackName", "Accept suggested pack name");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "f");
            builder.OpenElement(40, "label");
            builder.AddContent(41, L("ItemMaster_UnitsPerPack"));
            builder.CloseElement();
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", SuggestionClass("UnitsPerPack"));
            builder.OpenElement(44, "input");
            builder.AddAttribute(45, "id", "itemUnitsPerPack");
            builder.AddAttribute(46, "class", "num " + ErrorClass("itemUnitsPerPack"));
            builder.AddAttribute(47, "aria-invalid", FieldError("itemUnitsPerPack") != null ? "true" : "false");
            builder.AddAttribute(48, "aria-describedby", FieldError("itemUnitsPerPack") != null ? "itemUnitsPerPackError" : null);
            builder.AddAttribute(49, "type", "number");
            builder.AddAttribute(50, "min", "1");
            builder.AddAttribute(51, "step", "1");
            builder.AddAttribute(52, "inputmode", "numeric");
            // Shown with no decimals: a UnitsPerPack of 10 renders as "10". The input itself asks
            // for whole numbers of at least 1.
            builder.AddAttribute(53, "value", _editing.UnitsPerPack.ToString("0"));
            builder.AddAttribute(54, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, SetUnitsPerPack));
            builder.CloseElement();
            builder.AddContent(55, ErrorMessage("itemUnitsPerPack"));
            RenderSuggestionTick(builder, 56, "UnitsPerPack", "Accept suggested units per pack");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // The pack breakdown line appears only when PackBreakdown has text.
            if (PackBreakdown != null)
            {
                builder.OpenElement(57, "div");
                builder.AddAttribute(58, "class", "packsummary");
                builder.AddMarkupContent(59, "📦 ");
                builder.OpenElement(60, "b");
                builder.AddContent(61, PackBreakdown);
                builder.CloseElement();
                builder.AddContent(62, " ");
                builder.AddMarkupContent(63, "<span class=\"hi\">· एक पैक में इतनी इकाई</span>");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Pricing block: tax codes, cost and MRP, the selling method, and the wholesale rate,
        /// followed by either the GST mode panel or, for non-GST businesses, just the MRP warning.
        /// </summary>
        private void RenderPricing(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "fieldset");
            builder.AddAttribute(1, "class", "fset");
            builder.AddAttribute(2, "disabled", _mode == FormMode.List);
            builder.OpenElement(3, "legend");
            builder.AddAttribute(4, "class", "fleg");
            builder.AddContent(5, L("ItemMaster_GstPricing"));
            builder.CloseElement();

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "fgrid");
            RenderTaxCodes(builder, 8);
            RenderCostAndMrp(builder, 9);
            RenderSellingPrice(builder, 10);

            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "f");
            builder.OpenElement(13, "label");
            builder.AddContent(14, L("ItemMaster_WholesaleRate"));
            builder.AddContent(15, " ");
            builder.AddContent(16, PriceUnitSuffix);
            builder.CloseElement();
            builder.OpenElement(17, "input");
            builder.AddAttribute(18, "id", "itemWholesaleRate");
            builder.AddAttribute(19, "class", "num");
            builder.AddAttribute(20, "inputmode", "decimal");
            builder.AddAttribute(21, "data-min", "0");
            builder.AddAttribute(22, "data-decimals", "4");
            // The wholesale rate is one flat rate per price unit. Quantity-based prices go in the
            // tier table further down.
            builder.AddAttribute(23, "value", _editing.WholesaleRate);
            builder.AddAttribute(24, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { Set(() => _editing.WholesaleRate = Dec(e)); }));
            builder.CloseElement();
            builder.AddContent(25, CopiedTag(_copiedPrices?.Wholesale, _editing.WholesaleRate));
            builder.OpenElement(26, "span");
            builder.AddAttribute(27, "class", "hint");
            builder.AddContent(28, L("ItemMaster_WholesaleRateHint"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // The MRP warning is drawn here only when GST is off. RenderGstMode draws its own copy
            // when GST is on, so it never appears twice.
            if (!ChargeGst)
            {
                // Unregistered business: no tax-mode question and no GST preview.
                if (MrpWarn != null)
                {
                    builder.OpenElement(29, "div");
                    builder.AddAttribute(30, "class", "tmwarn");
                    builder.AddMarkupContent(31, "⚠ ");
                    builder.AddContent(32, MrpWarn);
                    builder.CloseElement();
                }
            }
            else
            {
                RenderGstMode(builder, 33);
            }
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// HSN or SAC code with a finder button and a known or unknown marker, then the required
        /// GST slab select.
        /// </summary>
        private void RenderTaxCodes(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "f hsnfield");
            builder.OpenElement(2, "label");
            builder.AddAttribute(3, "id", "hsnLabel");
            // Services use SAC codes and goods use HSN codes, so the label follows IsService. The
            // same itemHsn field holds either.
            builder.AddContent(4, _editing.IsService ? L("ItemMaster_SacCode") : L("ItemMaster_HsnCode"));
            builder.CloseElement();
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", SuggestionClass("Hsn"));
            builder.OpenElement(7, "input");
            builder.AddAttribute(8, "id", "itemHsn");
            builder.AddAttribute(9, "inputmode", "numeric");
            // Up to eight characters with a numeric keypad hint. The limit is set only on the
            // input element.
            builder.AddAttribute(10, "maxlength", "8");
            builder.AddAttribute(11, "value", _editing.HsnCode);
            builder.AddAttribute(12, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, SetHsn));
            builder.CloseElement();
            RenderSuggestionTick(builder, 13, "Hsn", "Accept suggested HSN");
            builder.CloseElement();
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "hsnrow");
            builder.OpenElement(16, "button");
            builder.AddAttribute(17, "type", "button");
            builder.AddAttribute(18, "id", "itemHsnFind");
            builder.AddAttribute(19, "class", "tb");
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenHsnFinder));
            builder.AddAttribute(21, "title", "Search the official GST list · GST सूची में खोजें");
            builder.AddMarkupContent(22, "🔍 Find code");
            builder.CloseElement();
            // HsnKnown is read once. A known code shows its description with a tick, and only when
            // no known entry is found does HsnUnknown decide whether to warn.
            var known = HsnKnown;
            if (known != null)
            {
                builder.OpenElement(23, "span");
                builder.AddAttribute(24, "class", "hint hsnok");
                builder.AddAttribute(25, "title", known.Description);
                builder.AddMarkupContent(26, "✓ ");
                builder.AddContent(27, known.Description);
                builder.CloseElement();
            }
            else if (HsnUnknown)
            {
                builder.AddMarkupContent(28, "<span class=\"hint hsnwarn\">Not in the GST list — check it. · GST सूची में नहीं।</span>");
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "f");
            builder.OpenElement(31, "label");
            // Without GST billing the slab is still required, but it is labelled as the supplier's
            // rate and the hint below limits it to purchases.
            builder.AddContent(32, ChargeGst ? L("ItemMaster_GstSlab") : "Supplier GST rate");
            builder.AddContent(33, " ");
            builder.AddMarkupContent(34, "<span class=\"req\">*</span>");
            builder.CloseElement();
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", SuggestionClass("Gst"));
            builder.OpenElement(37, "select");
            builder.AddAttribute(38, "id", "itemTax");
            builder.AddAttribute(39, "class", ErrorClass("itemTax"));
            builder.AddAttribute(40, "aria-invalid", FieldError("itemTax") != null ? "true" : "false");
            builder.AddAttribute(41, "aria-describedby", FieldError("itemTax") != null ? "itemTaxError" : null);
            // A TaxSlabId of 0 matches only the disabled placeholder, so an item with no slab
            // shows "— select —".
            builder.AddAttribute(42, "value", _editing.TaxSlabId);
            builder.AddAttribute(43, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetTax));
            builder.OpenElement(44, "option");
            builder.AddAttribute(45, "value", "0");
            builder.AddAttribute(46, "disabled");
            builder.AddMarkupContent(47, "— select · चुनें —");
            builder.CloseElement();
            foreach (var slab in _slabs)
            {
                builder.OpenElement(48, "option");
                builder.AddAttribute(49, "value", slab.Id);
                builder.AddContent(50, slab.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddContent(51, ErrorMessage("itemTax"));
            RenderSuggestionTick(builder, 52, "Gst", "Accept suggested GST rate");
            builder.CloseElement();
            if (!ChargeGst)
            {
                builder.AddMarkupContent(53, "<span class=\"hint\" id=\"itemTaxHint\">For purchases only. No GST is charged on your sales.</span>");
            }
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Purchase cost, shown only to users who may see costs or while creating an item, followed
        /// by MRP with its suggestion tick, copied tag and loose breakdown.
        /// </summary>
        private void RenderCostAndMrp(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            // New items (Id 0) always show the cost field, because starting stock and scanned
            // pieces need a cost even when the user cannot see costs later.
            if (CanSeeStockCost || _editing.Id == 0)
            {
                // Cost is starred in two cases. One is a new stock item without batches that has
                // opening stock, for example 5 units. The other is pieces found in the shop and
                // waiting, for example 2 scanned.
                var costRequired = (_editing.Id == 0 && !_editing.IsService && !_editing.TrackBatches && _editing.OpeningStockQty > 0)
                                   || (FindingPieces && _openingPieces.Count > 0);
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "f");
                builder.OpenElement(2, "label");
                builder.AddAttribute(3, "for", "itemPurchaseRate");
                builder.AddContent(4, L("ItemMaster_PurchaseRate"));
                builder.AddContent(5, " ");
                builder.AddContent(6, PriceUnitSuffix);
                builder.AddContent(7, " ");
                builder.AddContent(8, costRequired ? "*" : "");
                builder.CloseElement();
                builder.OpenElement(9, "input");
                builder.AddAttribute(10, "id", "itemPurchaseRate");
                // The field-invalid class, aria-invalid and the alert below all follow the single
                // flag _purchaseCostError, so they appear and clear together.
                builder.AddAttribute(11, "class", "num" + (_purchaseCostError ? " field-invalid" : ""));
                builder.AddAttribute(12, "inputmode", "decimal");
                builder.AddAttribute(13, "data-min", "0");
                builder.AddAttribute(14, "data-decimals", "4");
                builder.AddAttribute(15, "value", _editing.PurchaseRate);
                builder.AddAttribute(16, "aria-invalid", _purchaseCostError);
                builder.AddAttribute(17, "aria-describedby", _purchaseCostError ? "purchaseCostError" : null);
                builder.AddAttribute(18, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, SetPurchaseRate));
                builder.CloseElement();
                builder.AddContent(19, CopiedTag(_copiedPrices?.Purchase, _editing.PurchaseRate));
                if (_purchaseCostError)
                {
                    builder.OpenElement(20, "span");
                    builder.AddAttribute(21, "id", "purchaseCostError");
                    builder.AddAttribute(22, "class", "field-error");
                    builder.AddAttribute(23, "role", "alert");
                    // The message matches whichever case made cost required: found pieces or
                    // opening stock above zero.
                    builder.AddContent(24, FindingPieces ? "Required to add the scanned pieces." : "Required when starting stock is more than zero.");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "f");
            builder.OpenElement(27, "label");
            builder.AddContent(28, L("ItemMaster_Mrp"));
            builder.AddContent(29, " ");
            builder.AddContent(30, PriceUnitSuffix);
            builder.CloseElement();
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", SuggestionClass("Mrp"));
            builder.OpenElement(33, "input");
            builder.AddAttribute(34, "id", "itemMrp");
            builder.AddAttribute(35, "class", "num");
            builder.AddAttribute(36, "inputmode", "decimal");
            builder.AddAttribute(37, "data-min", "0");
            builder.AddAttribute(38, "data-decimals", "4");
            builder.AddAttribute(39, "value", _editing.Mrp);
            builder.AddAttribute(40, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, SetMrp));
            builder.CloseElement();
            RenderSuggestionTick(builder, 41, "Mrp", "Accept suggested MRP");
            builder.CloseElement();
            builder.AddContent(42, CopiedTag(_copiedPrices?.Mrp, _editing.Mrp));
            // The loose breakdown line appears under MRP only when LooseMrpBreakdown has text.
            if (LooseMrpBreakdown != null)
            {
                builder.OpenElement(43, "span");
                builder.AddAttribute(44, "class", "hint pricehint");
                builder.AddContent(45, LooseMrpBreakdown);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseRegion();
        }

        // Which way this item sells: a fixed price, or a percentage off the MRP.
        private void RenderSellingPrice(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "f");
            builder.AddMarkupContent(2, "<label>Selling price · बिक्री भाव</label>");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "modeseg pm2");
            builder.OpenElement(5, "button");
            builder.AddAttribute(6, "type", "button");
            // The two segment buttons act as one toggle on SalePriceMethod. The "on" class marks
            // the current method.
            builder.AddAttribute(7, "class", _editing.SalePriceMethod == SalePriceMethod.Fixed ? "on" : "");
            builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                Set(() => _editing.SalePriceMethod = SalePriceMethod.Fixed);
            }));
            builder.AddMarkupContent(9, "Fixed · तय");
            builder.CloseElement();
            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "type", "button");
            builder.AddAttribute(12, "class", _editing.SalePriceMethod == SalePriceMethod.MrpDiscount ? "on" : "");
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                Set(() =>
                {
                    _editing.SalePriceMethod = SalePriceMethod.MrpDiscount;
                    // Choosing % off MRP also sets the tax mode to Included in the same Set call,
                    // so the discount starts from the GST-inclusive printed price.
                    _editing.SalePriceTaxMode = SalePriceTaxMode.Inclusive;
                });
            }));
            builder.AddMarkupContent(14, "% off MRP · MRP पर छूट");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // MRP-discount items enter a percent and see a read-only price preview. Fixed items
            // enter the selling rate directly.
            if (_editing.SalePriceMethod == SalePriceMethod.MrpDiscount)
            {
                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "class", "f");
                builder.AddMarkupContent(17, "<label>Discount % off MRP · MRP पर छूट %</label>");
                builder.OpenElement(18, "input");
                builder.AddAttribute(19, "id", "itemMrpDisc");
                builder.AddAttribute(20, "class", "num");
                builder.AddAttribute(21, "inputmode", "decimal");
                builder.AddAttribute(22, "data-min", "0");
                builder.AddAttribute(23, "data-max", "100");
                builder.AddAttribute(24, "data-decimals", "2");
                builder.AddAttribute(25, "value", _editing.MrpDiscountPercent);
                builder.AddAttribute(26, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { Set(() => _editing.MrpDiscountPercent = Dec(e)); }));
                builder.CloseElement();
                builder.AddContent(27, CopiedTag(_copiedPrices?.MrpDiscount, _editing.MrpDiscountPercent));
                builder.CloseElement();

                builder.OpenElement(28, "div");
                builder.AddAttribute(29, "class", "f");
                builder.OpenElement(30, "label");
                builder.AddContent(31, "Sells at ");
                builder.AddContent(32, PriceUnitSuffix);
                builder.AddMarkupContent(33, " · बिक्री भाव (अनुमान)");
                builder.CloseElement();
                builder.OpenElement(34, "input");
                builder.AddAttribute(35, "class", "num");
                // The preview input is disabled and shows only MethodSellPreviewText. As its title
                // says, each batch prices from its own printed MRP.
                builder.AddAttribute(36, "value", MethodSellPreviewText);
                builder.AddAttribute(37, "disabled");
                builder.AddAttribute(38, "title", "Auto = MRP − discount; each batch uses its own printed MRP · हर बैच अपनी MRP से");
                builder.CloseElement();
                if (LooseSellBreakdown != null)
                {
                    builder.OpenElement(39, "span");
                    builder.AddAttribute(40, "class", "hint pricehint");
                    builder.AddContent(41, LooseSellBreakdown);
                    builder.CloseElement();
                }
                builder.CloseElement();

                // Warns only when all four hold: GST is added on top, there is an MRP, there is a
                // discount, and a slab is set. In plain arithmetic, 20% off 100 is 80, and adding
                // 18% GST makes 94.40, a 5.6% saving rather than 20%.
                if (_editing.SalePriceTaxMode == SalePriceTaxMode.Exclusive && _editing.Mrp > 0
                    && _editing.MrpDiscountPercent > 0 && CurSlab != null)
                {
                    builder.OpenElement(42, "div");
                    builder.AddAttribute(43, "class", "tmwarn");
                    builder.AddAttribute(44, "style", "grid-column:1/-1");
                    builder.AddMarkupContent(45, "⚠ GST will be added <b>after</b> the MRP discount — the customer's final discount is only ");
                    builder.OpenElement(46, "b");
                    builder.AddContent(47, EffectiveMrpDiscountText);
                    builder.CloseElement();
                    builder.AddContent(48, ", not ");
                    builder.AddContent(49, _editing.MrpDiscountPercent.ToString("0.##"));
                    builder.AddMarkupContent(50, "%. <span class=\"hi\">MRP छूट के बाद GST जुड़ेगा; ग्राहक की असली छूट कम रहेगी।</span>");
                    builder.CloseElement();
                }
            }
            else
            {
                builder.OpenElement(51, "div");
                builder.AddAttribute(52, "class", "f");
                builder.OpenElement(53, "label");
                builder.AddContent(54, L("ItemMaster_SellingRate"));
                builder.AddContent(55, " ");
                builder.AddContent(56, PriceUnitSuffix);
                builder.AddContent(57, " *");
                builder.CloseElement();
                builder.OpenElement(58, "input");
                builder.AddAttribute(59, "id", "itemSaleRate");
                // A zero or negative selling rate on a stock item gets the amber class here and a
                // full-width warning below. Services are exempt from both.
                builder.AddAttribute(60, "class", "num " + (_editing.SaleRate <= 0 && !_editing.IsService ? "amberfield" : ""));
                builder.AddAttribute(61, "inputmode", "decimal");
                builder.AddAttribute(62, "data-min", "0");
                builder.AddAttribute(63, "data-decimals", "4");
                builder.AddAttribute(64, "value", _editing.SaleRate);
                builder.AddAttribute(65, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { Set(() => _editing.SaleRate = Dec(e)); }));
                builder.CloseElement();
                builder.AddContent(66, CopiedTag(_copiedPrices?.Sale, _editing.SaleRate));
                if (LooseSellBreakdown != null)
                {
                    builder.OpenElement(67, "span");
                    builder.AddAttribute(68, "class", "hint pricehint");
                    builder.AddContent(69, LooseSellBreakdown);
                    builder.CloseElement();
                }
                builder.CloseElement();
                if (_editing.SaleRate <= 0 && !_editing.IsService)
                {
                    builder.AddMarkupContent(70, "<div class=\"tmwarn\" style=\"grid-column:1/-1\">⚠ Selling price is ₹0 — enter a rate. The item can't be saved (or billed free) without one. "
                        + "<span class=\"hi\">बिक्री भाव भरें; बिना भाव के सेव नहीं होगा।</span></div>");
                }
            }
            builder.CloseRegion();
        }

        /// <summary>
        /// Asks whether the selling price includes GST, then works through the price split
        /// (customer pays, taxable value, GST), plus a margin line for cost-permitted users, and
        /// the MRP warning.
        /// </summary>
        private void RenderGstMode(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "id", "gstMode");
            builder.AddAttribute(2, "class", "taxmode");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "tmtop");
            builder.OpenElement(5, "b");
            builder.AddContent(6, L("ItemMaster_GstModeQuestion"));
            builder.CloseElement();
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "modeseg tm");
            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "id", "gstIncluded");
            // Both mode buttons set SalePriceTaxMode through Set. The "on" class marks the current
            // mode.
            builder.AddAttribute(11, "class", _editing.SalePriceTaxMode == SalePriceTaxMode.Inclusive ? "on" : "");
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                Set(() => _editing.SalePriceTaxMode = SalePriceTaxMode.Inclusive);
            }));
            builder.AddContent(13, L("ItemMaster_GstIncluded"));
            builder.CloseElement();
            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "id", "gstExtra");
            builder.AddAttribute(16, "class", _editing.SalePriceTaxMode == SalePriceTaxMode.Exclusive ? "on" : "");
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                Set(() => _editing.SalePriceTaxMode = SalePriceTaxMode.Exclusive);
            }));
            builder.AddContent(18, L("ItemMaster_GstExtra"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(19, "details");
            builder.AddAttribute(20, "class", "gsthelp");
            builder.AddMarkupContent(21, "<summary>ℹ\uFE0F How GST works · GST कैसे लगता है</summary>");
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "tmnote");
            builder.AddContent(24, L("ItemMaster_GstModeHelp"));
            builder.CloseElement();
            builder.CloseElement();

            // The breakdown needs a positive base rate and a chosen slab. Otherwise a help line
            // replaces it.
            if (EffectiveBaseRate > 0 && CurSlab != null)
            {
                // PriceMath splits the base rate into taxable value, GST and the customer's total.
                // The total is shown both at the top and on the closing line.
                var (taxable, tax, customer) = PriceMath(EffectiveBaseRate);
                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "class", "worked");
                builder.OpenElement(27, "span");
                builder.AddContent(28, L("ItemMaster_CustomerPays"));
                builder.CloseElement();
                builder.OpenElement(29, "span");
                builder.AddAttribute(30, "class", "v");
                builder.AddContent(31, Money(customer));
                builder.CloseElement();
                builder.OpenElement(32, "span");
                builder.AddContent(33, L("ItemMaster_TaxableValue"));
                builder.CloseElement();
                builder.OpenElement(34, "span");
                builder.AddAttribute(35, "class", "v");
                builder.AddContent(36, Money(taxable));
                builder.CloseElement();
                builder.OpenElement(37, "span");
                builder.AddContent(38, "GST ");
                builder.AddContent(39, SlabPct.ToString("0.##"));
                builder.AddContent(40, "%");
                builder.CloseElement();
                builder.OpenElement(41, "span");
                builder.AddAttribute(42, "class", "v");
                builder.AddContent(43, Money(tax));
                builder.CloseElement();
                builder.OpenElement(44, "span");
                builder.AddAttribute(45, "class", "tot");
                // The closing label describes the direction of the split: GST taken out of the
                // price when Included, GST added on top when Excluded.
                builder.AddContent(46, _editing.SalePriceTaxMode == SalePriceTaxMode.Inclusive ? L("ItemMaster_GstTakenOut") : L("ItemMaster_GstAdded"));
                builder.CloseElement();
                builder.OpenElement(47, "span");
                builder.AddAttribute(48, "class", "v tot");
                builder.AddContent(49, Money(customer));
                builder.CloseElement();
                // Operator-only: on a sale this is the retailer's profit.
                if (CanSeeStockCost && EstimatedGrossMargin is { } margin)
                {
                    builder.AddMarkupContent(50, "<span>Est. gross margin / unit</span>");
                    builder.OpenElement(51, "span");
                    builder.AddAttribute(52, "class", "v");
                    builder.AddContent(53, Money(margin.Item1));
                    builder.AddContent(54, " (");
                    builder.AddContent(55, margin.Item2.ToString("0.#"));
                    builder.AddContent(56, "%)");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(57, "div");
                builder.AddAttribute(58, "class", "worked");
                builder.OpenElement(59, "span");
                builder.AddAttribute(60, "style", "color:var(--dim)");
                builder.AddContent(61, L("ItemMaster_GstPreviewHelp"));
                builder.CloseElement();
                builder.CloseElement();
            }
            // With GST on, this is the only place the MRP warning is drawn.
            if (MrpWarn != null)
            {
                builder.OpenElement(62, "div");
                builder.AddAttribute(63, "class", "tmwarn");
                builder.AddMarkupContent(64, "⚠ ");
                builder.AddContent(65, MrpWarn);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Fold-out table of quantity price tiers. Each row has a minimum quantity, a tier mode, a
        /// value, the computed price and a remove button. An add button and help text follow the
        /// table.
        /// </summary>
        private void RenderWholesaleTiers(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "details");
            builder.AddAttribute(1, "class", "masterfold");
            // The fold starts open when HasWholesaleSetup is true, and its summary reads
            // Configured or Optional by the same test.
            builder.AddAttribute(2, "open", HasWholesaleSetup);
            builder.OpenElement(3, "summary");
            builder.OpenElement(4, "span");
            builder.AddContent(5, L("ItemMaster_WholesaleTiers"));
            builder.AddContent(6, TiersStillCopied ? CopiedTag(1m, 1m) : null);
            builder.CloseElement();
            builder.OpenElement(7, "small");
            builder.AddContent(8, HasWholesaleSetup ? "Configured · भरा हुआ" : "Optional · " + L("ItemMaster_SuggestionsOnly"));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(9, "fieldset");
            builder.AddAttribute(10, "class", "fset");
            builder.AddAttribute(11, "disabled", _mode == FormMode.List);
            builder.OpenElement(12, "table");
            builder.AddAttribute(13, "class", "tiers");
            builder.OpenElement(14, "thead");
            builder.OpenElement(15, "tr");
            builder.OpenElement(16, "th");
            builder.AddAttribute(17, "class", "l");
            builder.AddContent(18, L("ItemMaster_FromQty"));
            builder.CloseElement();
            builder.OpenElement(19, "th");
            builder.AddAttribute(20, "class", "l");
            builder.AddContent(21, L("ItemMaster_TierType"));
            builder.CloseElement();
            builder.OpenElement(22, "th");
            builder.AddContent(23, L("ItemMaster_TierValue"));
            builder.CloseElement();
            builder.OpenElement(24, "th");
            builder.AddContent(25, L("ItemMaster_EffectiveRate"));
            builder.CloseElement();
            builder.AddMarkupContent(26, "<th></th>");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(27, "tbody");
            // Each tier object is captured by its row's handlers, so edits change that entry in
            // _editing.WholesalePriceTiers directly.
            foreach (var tier in _editing.WholesalePriceTiers)
            {
                var t = tier;
                builder.OpenElement(28, "tr");
                builder.OpenElement(29, "td");
                builder.AddAttribute(30, "class", "l");
                builder.OpenElement(31, "input");
                builder.AddAttribute(32, "class", "num");
                builder.AddAttribute(33, "inputmode", "decimal");
                builder.AddAttribute(34, "data-min", "0");
                builder.AddAttribute(35, "data-decimals", "3");
                builder.AddAttribute(36, "value", t.MinQuantity);
                builder.AddAttribute(37, "placeholder", "—");
                builder.AddAttribute(38, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { Set(() => t.MinQuantity = Dec(e)); }));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(39, "td");
                builder.AddAttribute(40, "class", "l");
                builder.OpenElement(41, "select");
                // Option values 0, 1 and 2 are the tier modes as integers. The select shows
                // (int)t.Mode, and on change the chosen value is parsed back and cast to
                // WholesaleTierMode.
                builder.AddAttribute(42, "value", (int)t.Mode);
                builder.AddAttribute(43, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                {
                    Set(() => t.Mode = (WholesaleTierMode)int.Parse(e.Value!.ToString()!));
                }));
                builder.OpenElement(44, "option");
                builder.AddAttribute(45, "value", "0");
                builder.AddContent(46, L("ItemMaster_FinalPrice"));
                builder.CloseElement();
                builder.OpenElement(47, "option");
                builder.AddAttribute(48, "value", "1");
                builder.AddContent(49, L("ItemMaster_PercentOff"));
                builder.CloseElement();
                builder.OpenElement(50, "option");
                builder.AddAttribute(51, "value", "2");
                builder.AddContent(52, L("ItemMaster_RupeesOff"));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(53, "td");
                builder.OpenElement(54, "input");
                builder.AddAttribute(55, "class", "num");
                builder.AddAttribute(56, "inputmode", "decimal");
                builder.AddAttribute(57, "data-min", "0");
                builder.AddAttribute(58, "data-decimals", "4");
                builder.AddAttribute(59, "value", t.Value);
                builder.AddAttribute(60, "placeholder", "—");
                builder.AddAttribute(61, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { Set(() => t.Value = Dec(e)); }));
                builder.CloseElement();
                builder.CloseElement();

                // TierPaysValue gives the price for this tier, or null when it cannot be worked
                // out. Null shows as a dash.
                var pays = TierPaysValue(t);
                builder.OpenElement(62, "td");
                builder.OpenElement(63, "span");
                // A price above MRP is flagged "over", allowing half of a hundredth. With MRP 100,
                // a price of 100.004 is not flagged and 100.01 is.
                builder.AddAttribute(64, "class", "eff " + (pays is decimal over && _editing.Mrp > 0 && over > _editing.Mrp + 0.005m ? "over" : ""));
                builder.AddContent(65, pays is decimal amount ? Money(amount) : "—");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(66, "td");
                builder.OpenElement(67, "button");
                builder.AddAttribute(68, "class", "xr");
                builder.AddAttribute(69, "title", "Remove tier");
                builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { RemoveTier(t); }));
                builder.AddMarkupContent(71, "✕");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            // With no tiers, one full-width placeholder row spans all five columns and shows the
            // no-tiers text.
            if (_editing.WholesalePriceTiers.Count == 0)
            {
                builder.OpenElement(72, "tr");
                builder.OpenElement(73, "td");
                builder.AddAttribute(74, "class", "l");
                builder.AddAttribute(75, "colspan", "5");
                builder.AddAttribute(76, "style", "color:var(--dim);padding:8px");
                builder.AddContent(77, L("ItemMaster_NoTiers"));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(78, "button");
            builder.AddAttribute(79, "class", "abtn");
            builder.AddAttribute(80, "style", "margin-top:8px");
            builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddTier));
            builder.AddMarkupContent(82, "＋ ");
            builder.AddContent(83, L("ItemMaster_AddTier"));
            builder.CloseElement();
            builder.OpenElement(84, "div");
            builder.AddAttribute(85, "class", "tnote");
            builder.AddContent(86, L("ItemMaster_TierHelp"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Stock section for stock items. Tracking choice and quantity fields come first, then
        /// whichever of the starting batch, batch allocation and serial line apply.
        /// </summary>
        private void RenderStock(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "fieldset");
            builder.AddAttribute(1, "class", "fset");
            builder.AddAttribute(2, "disabled", _mode == FormMode.List);
            builder.OpenElement(3, "legend");
            builder.AddAttribute(4, "class", "fleg");
            builder.AddContent(5, L("ItemMaster_Stock"));
            builder.CloseElement();

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "fgrid");
            RenderTracking(builder, 8);
            RenderStockFields(builder, 9);
            builder.CloseElement();

            // Each of the three extras has its own check, so none, some or all of them can render.
            if (CanEnterStartingBatch)
            {
                RenderStartingBatch(builder, 10);
            }
            if (NeedsBatchAllocation)
            {
                RenderBatchAllocation(builder, 11);
            }
            if (IsSerial)
            {
                RenderSerialLine(builder, 12);
            }
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Tracking choice as a radio group of buttons, with help text for the chosen kind, an undo
        /// note after a scan switched tracking, a lock notice, and a warranty select for
        /// piece-tracked items.
        /// </summary>
        private void RenderTracking(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "f wide");
            builder.OpenElement(2, "label");
            builder.AddAttribute(3, "id", "itemTrackLabel");
            builder.AddContent(4, UiLocalizer.Bilingual("Track_Question", null));
            builder.CloseElement();
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "id", "itemTrack");
            builder.AddAttribute(7, "class", "trackseg");
            builder.AddAttribute(8, "role", "radiogroup");
            builder.AddAttribute(9, "aria-labelledby", "itemTrackLabel");
            // The current choice is exposed as data-value on the group and through aria-checked
            // and "on" on each button.
            builder.AddAttribute(10, "data-value", TrackValue);
            foreach (var (value, text) in TrackChoices)
            {
                // A copy of the tuple value so each button's handler passes its own choice to
                // SetTrack.
                var choice = value;
                builder.OpenElement(11, "button");
                builder.AddAttribute(12, "type", "button");
                builder.AddAttribute(13, "id", "itemTrack-" + choice);
                builder.AddAttribute(14, "role", "radio");
                builder.AddAttribute(15, "aria-checked", TrackValue == choice ? "true" : "false");
                builder.AddAttribute(16, "class", TrackValue == choice ? "on" : "");
                // TrackLocked disables every option at once. The current choice stays marked but
                // cannot be changed.
                builder.AddAttribute(17, "disabled", TrackLocked);
                builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { SetTrack(choice); }));
                builder.AddContent(19, text);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "hint");
            builder.AddAttribute(22, "id", "itemTrackHelp");
            // The help key follows TrackValue. Any value other than batch, serial or imei,
            // including none, gets Track_HelpNone.
            builder.AddContent(23, UiLocalizer.Bilingual(TrackValue switch
            {
                "batch" => "Track_HelpBatch",
                "serial" => "Track_HelpSerial",
                "imei" => "Track_HelpImei",
                _ => "Track_HelpNone"
            }, null));
            builder.CloseElement();
            // Shown after a scan changed the tracking. The Undo button calls UndoScanLink.
            if (ScanLinkSwitched)
            {
                builder.OpenElement(24, "span");
                builder.AddAttribute(25, "class", "hint scanlinknote");
                builder.AddAttribute(26, "id", "itemTrackSwitched");
                builder.OpenElement(27, "b");
                builder.AddContent(28, L(IsImei ? "ItemMaster_TrackNowImei" : "ItemMaster_TrackNowSerial"));
                builder.CloseElement();
                builder.AddMarkupContent(29, " · ");
                builder.OpenElement(30, "button");
                builder.AddAttribute(31, "type", "button");
                builder.AddAttribute(32, "class", "linkbtn");
                builder.AddAttribute(33, "id", "itemTrackUndo");
                builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UndoScanLink));
                builder.AddContent(35, "Undo");
                builder.CloseElement();
                builder.CloseElement();
            }
            // Read once and shown only when it is not null. The text is passed through
            // TranslateIfRegistered under "Items".
            var stockedProblem = StockedTrackingProblem;
            if (stockedProblem != null)
            {
                builder.OpenElement(36, "span");
                builder.AddAttribute(37, "class", "hint");
                builder.AddAttribute(38, "id", "itemTrackLocked");
                builder.AddContent(39, UiLocalizer.TranslateIfRegistered(stockedProblem, "Items"));
                builder.CloseElement();
            }
            builder.CloseElement();

            if (IsSerial)
            {
                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "class", "f");
                builder.OpenElement(42, "label");
                builder.AddAttribute(43, "for", "itemWarranty");
                builder.AddContent(44, UiLocalizer.Bilingual("Serial_Warranty", null));
                builder.CloseElement();
                builder.OpenElement(45, "select");
                builder.AddAttribute(46, "id", "itemWarranty");
                // A missing warranty shows as 0, and on change ZeroNull turns the chosen value
                // back into WarrantyMonths.
                builder.AddAttribute(47, "value", _editing.WarrantyMonths ?? 0);
                builder.AddAttribute(48, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { Set(() => _editing.WarrantyMonths = ZeroNull(e)); }));
                foreach (var months in WarrantyChoices)
                {
                    builder.OpenElement(49, "option");
                    builder.AddAttribute(50, "value", months);
                    builder.AddContent(51, WarrantyText(months));
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseRegion();
        }

        private void RenderStockFields(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            // Three outcomes. A new plain item gets opening quantity and date. A saved item gets
            // its current stock read-only. A new batch or serial item gets neither, because its
            // stock is entered as batches or pieces.
            if (_editing.Id == 0 && !_editing.TrackBatches && !IsSerial)
            {
                // A brand-new item may start with the stock the shop already holds.
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "f");
                builder.OpenElement(2, "label");
                builder.AddContent(3, L("ItemMaster_OpeningQty"));
                builder.AddContent(4, " ");
                builder.AddContent(5, QuantityUnitSuffix);
                builder.CloseElement();
                builder.OpenElement(6, "input");
                builder.AddAttribute(7, "class", "num");
                builder.AddAttribute(8, "inputmode", "decimal");
                builder.AddAttribute(9, "data-min", "0");
                builder.AddAttribute(10, "data-decimals", "3");
                builder.AddAttribute(11, "value", _editing.OpeningStockQty);
                builder.AddAttribute(12, "disabled", _editing.TrackBatches);
                builder.AddAttribute(13, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { Set(() => _editing.OpeningStockQty = Dec(e)); }));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "class", "f");
                builder.OpenElement(16, "label");
                builder.AddContent(17, L("ItemMaster_OpeningDate"));
                builder.CloseElement();
                builder.OpenComponent<DateBox>(18);
                builder.AddComponentParameter(19, "Disabled", _editing.TrackBatches);
                // With no opening date set yet, the date box shows today's date in yyyy-MM-dd
                // form.
                builder.AddComponentParameter(20, "Value", (_editing.OpeningStockDate ?? DateTime.Today).ToString("yyyy-MM-dd"));
                builder.AddComponentParameter(21, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { SetOpeningDate(e); }));
                builder.CloseComponent();
                builder.CloseElement();
            }
            else if (_editing.Id != 0)
            {
                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "class", "f");
                builder.OpenElement(24, "label");
                builder.AddContent(25, L("ItemMaster_CurrentStock"));
                builder.CloseElement();
                builder.OpenElement(26, "input");
                builder.AddAttribute(27, "id", "itemCurrentStock");
                builder.AddAttribute(28, "value", EditingStockText);
                builder.AddAttribute(29, "disabled");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "f");
            builder.OpenElement(32, "label");
            builder.AddContent(33, L("ItemMaster_ReorderLevel"));
            builder.AddContent(34, " ");
            builder.AddContent(35, QuantityUnitSuffix);
            builder.CloseElement();
            builder.OpenElement(36, "input");
            builder.AddAttribute(37, "id", "itemReorderLevel");
            builder.AddAttribute(38, "class", "num");
            builder.AddAttribute(39, "inputmode", "decimal");
            builder.AddAttribute(40, "data-min", "0");
            builder.AddAttribute(41, "data-decimals", "3");
            builder.AddAttribute(42, "value", _editing.ReorderLevel);
            builder.AddAttribute(43, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { Set(() => _editing.ReorderLevel = Dec(e)); }));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "f");
            builder.OpenElement(46, "label");
            builder.AddContent(47, L("ItemMaster_Rack"));
            builder.CloseElement();
            builder.OpenElement(48, "input");
            builder.AddAttribute(49, "id", "itemRack");
            builder.AddAttribute(50, "list", "rackOptions");
            builder.AddAttribute(51, "value", _editing.RackLocation);
            // Rack text goes through Blank before being stored in RackLocation.
            builder.AddAttribute(52, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { Set((string v) => _editing.RackLocation = Blank(v), e); }));
            // Focusing the rack field calls OpenSuggestions for "itemRack". The options come from
            // the rackOptions datalist below.
            builder.AddAttribute(53, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => { OpenSuggestions("itemRack", true); }));
            builder.AddAttribute(54, "placeholder", L("ItemMaster_RackPlaceholder"));
            builder.CloseElement();
            builder.OpenElement(55, "datalist");
            builder.AddAttribute(56, "id", "rackOptions");
            foreach (var rack in _rackLocations)
            {
                builder.OpenElement(57, "option");
                builder.AddAttribute(58, "value", rack);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Stores a date chosen in either date box. Text that does not parse, such as an empty
        /// value, leaves OpeningStockDate unchanged, though the change still goes through Set.
        /// </summary>
        private void SetOpeningDate(ChangeEventArgs e)
        {
            Set(() =>
            {
                if (DateTime.TryParse(e.Value?.ToString(), out var date))
                {
                    _editing.OpeningStockDate = date;
                }
            });
        }

        /// <summary>
        /// The unit that stock quantities are entered in: the pack name when the item has a pack,
        /// otherwise the loose unit symbol. With a pack named Strip it returns "Strip".
        /// </summary>
        private string StockUnitFor() => PackUnitService.HasPack(_editing) ? _editing.PackName : LooseUnitSymbol;

        /// <summary>
        /// Optional first batch for a new batch-tracked item: batch number, MM/YY expiry, quantity
        /// in packs, loose quantity when there is a pack, and the stock date.
        /// </summary>
        private void RenderStartingBatch(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "details");
            builder.AddAttribute(1, "class", "starting-batch");
            // The fold starts open when HasStartingBatch is true, which is also the condition for
            // the note about cost and MRP at the end.
            builder.AddAttribute(2, "open", HasStartingBatch);
            builder.AddMarkupContent(3, "<summary>Starting stock <small>(optional)</small></summary>");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "fgrid");

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "f");
            builder.AddMarkupContent(8, "<label for=\"startBatch\">Batch no.</label>");
            builder.OpenElement(9, "input");
            builder.AddAttribute(10, "id", "startBatch");
            builder.AddAttribute(11, "maxlength", "50");
            builder.AddAttribute(12, "value", _startBatch);
            builder.AddAttribute(13, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { Set(() => _startBatch = e.Value?.ToString() ?? ""); }));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "f");
            builder.AddMarkupContent(16, "<label for=\"startExpiry\">Expiry</label>");
            builder.OpenElement(17, "input");
            builder.AddAttribute(18, "id", "startExpiry");
            builder.AddAttribute(19, "data-expiry-mask", "true");
            builder.AddAttribute(20, "inputmode", "numeric");
            builder.AddAttribute(21, "maxlength", "7");
            builder.AddAttribute(22, "placeholder", "MM/YY");
            builder.AddAttribute(23, "value", _startExpiry);
            // Expiry is stored on change rather than on every keystroke, so _startExpiry gets the
            // finished masked text instead of partial entries.
            builder.AddAttribute(24, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { Set(() => _startExpiry = e.Value?.ToString() ?? ""); }));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "f");
            builder.OpenElement(27, "label");
            builder.AddAttribute(28, "for", "startPacks");
            builder.AddMarkupContent(29, "Qty · ");
            // The quantity label follows StockUnitFor, so with a pack the main quantity is counted
            // in packs and leftovers go in the loose field.
            builder.AddContent(30, StockUnitFor());
            builder.CloseElement();
            builder.OpenElement(31, "input");
            builder.AddAttribute(32, "id", "startPacks");
            builder.AddAttribute(33, "inputmode", "decimal");
            builder.AddAttribute(34, "data-min", "0");
            builder.AddAttribute(35, "data-decimals", "3");
            builder.AddAttribute(36, "value", _startPacks);
            builder.AddAttribute(37, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { Set(() => _startPacks = Dec(e)); }));
            builder.CloseElement();
            builder.CloseElement();

            // The loose field appears only when the item has a pack. Without one, the main
            // quantity is already in loose units.
            if (PackUnitService.HasPack(_editing))
            {
                builder.OpenElement(38, "div");
                builder.AddAttribute(39, "class", "f");
                builder.OpenElement(40, "label");
                builder.AddAttribute(41, "for", "startLoose");
                builder.AddMarkupContent(42, "Loose qty · ");
                builder.AddContent(43, LooseUnitSymbol);
                builder.CloseElement();
                builder.OpenElement(44, "input");
                builder.AddAttribute(45, "id", "startLoose");
                builder.AddAttribute(46, "inputmode", "decimal");
                builder.AddAttribute(47, "data-min", "0");
                builder.AddAttribute(48, "data-decimals", "3");
                builder.AddAttribute(49, "value", _startLoose);
                builder.AddAttribute(50, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { Set(() => _startLoose = Dec(e)); }));
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "f");
            builder.AddMarkupContent(53, "<label for=\"startDate\">Stock date</label>");
            builder.OpenComponent<DateBox>(54);
            builder.AddComponentParameter(55, "id", "startDate");
            // Shares OpeningStockDate and SetOpeningDate with the opening-date box, so both show
            // one date.
            builder.AddComponentParameter(56, "Value", (_editing.OpeningStockDate ?? DateTime.Today).ToString("yyyy-MM-dd"));
            builder.AddComponentParameter(57, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { SetOpeningDate(e); }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            if (HasStartingBatch)
            {
                builder.AddMarkupContent(58, "<small>Uses the purchase cost and MRP above.</small>");
            }
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Batch allocation form for existing stock. It lists the rows in _conversionBatches, one
        /// per batch, each with number, expiry, quantity, loose quantity when there is a pack, and
        /// MRP. Buttons add and remove rows.
        /// </summary>
        private void RenderBatchAllocation(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "f wide");
            builder.AddAttribute(2, "id", "trackingBatchAllocation");
            builder.OpenElement(3, "label");
            builder.AddContent(4, UiLocalizer.Bilingual("TrackFix_BatchesTitle", null));
            builder.CloseElement();
            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "class", "hint");
            // The hint states the saved stock to share out, formatted up to three decimals: 12.5
            // loose units shows as "12.5" followed by the loose unit symbol.
            builder.AddContent(7, UiLocalizer.BilingualFormat("TrackFix_BatchesHint", null, new object[] { $"{_savedStockQty:0.###} {LooseUnitSymbol}" }));
            builder.CloseElement();

            foreach (var batchRow in _conversionBatches)
            {
                var row = batchRow;
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "fgrid");
                // Keying each row on its own object lets Blazor keep inputs with the right row
                // when an earlier row is removed, so typed values do not shift onto a neighbour.
                builder.SetKey(row);

                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", "f");
                builder.AddMarkupContent(12, "<label>Batch no.</label>");
                builder.OpenElement(13, "input");
                builder.AddAttribute(14, "maxlength", "50");
                builder.AddAttribute(15, "value", row.Number);
                builder.AddAttribute(16, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { Set(() => row.Number = e.Value?.ToString() ?? ""); }));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(17, "div");
                builder.AddAttribute(18, "class", "f");
                builder.AddMarkupContent(19, "<label>Expiry (MM/YY)</label>");
                builder.OpenElement(20, "input");
                builder.AddAttribute(21, "data-expiry-mask", "true");
                builder.AddAttribute(22, "inputmode", "numeric");
                builder.AddAttribute(23, "maxlength", "7");
                builder.AddAttribute(24, "placeholder", "MM/YY");
                builder.AddAttribute(25, "value", row.Expiry);
                // Like the starting batch, the expiry is stored on change so the masked MM/YY text
                // arrives whole.
                builder.AddAttribute(26, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { Set(() => row.Expiry = e.Value?.ToString() ?? ""); }));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(27, "div");
                builder.AddAttribute(28, "class", "f");
                builder.OpenElement(29, "label");
                builder.AddMarkupContent(30, "Qty · ");
                builder.AddContent(31, StockUnitFor());
                builder.CloseElement();
                builder.OpenElement(32, "input");
                builder.AddAttribute(33, "class", "num");
                builder.AddAttribute(34, "inputmode", "decimal");
                builder.AddAttribute(35, "data-min", "0");
                builder.AddAttribute(36, "data-decimals", "3");
                builder.AddAttribute(37, "value", row.Packs);
                builder.AddAttribute(38, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { Set(() => row.Packs = Dec(e)); }));
                builder.CloseElement();
                builder.CloseElement();

                if (PackUnitService.HasPack(_editing))
                {
                    builder.OpenElement(39, "div");
                    builder.AddAttribute(40, "class", "f");
                    builder.OpenElement(41, "label");
                    builder.AddMarkupContent(42, "Loose qty · ");
                    builder.AddContent(43, LooseUnitSymbol);
                    builder.CloseElement();
                    builder.OpenElement(44, "input");
                    builder.AddAttribute(45, "class", "num");
                    builder.AddAttribute(46, "inputmode", "decimal");
                    builder.AddAttribute(47, "data-min", "0");
                    builder.AddAttribute(48, "data-decimals", "3");
                    builder.AddAttribute(49, "value", row.Loose);
                    builder.AddAttribute(50, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { Set(() => row.Loose = Dec(e)); }));
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.OpenElement(51, "div");
                builder.AddAttribute(52, "class", "f");
                builder.OpenElement(53, "label");
                builder.AddMarkupContent(54, "MRP ₹ · ");
                // MRP is per stock unit. With a pack, that is the MRP of one pack.
                builder.AddContent(55, StockUnitFor());
                builder.CloseElement();
                builder.OpenElement(56, "input");
                builder.AddAttribute(57, "class", "num");
                builder.AddAttribute(58, "inputmode", "decimal");
                builder.AddAttribute(59, "data-min", "0");
                builder.AddAttribute(60, "data-decimals", "4");
                builder.AddAttribute(61, "value", row.Mrp);
                builder.AddAttribute(62, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { Set(() => row.Mrp = Dec(e)); }));
                builder.CloseElement();
                builder.CloseElement();

                // Remove appears only while two or more rows exist, so at least one row always
                // remains.
                if (_conversionBatches.Count > 1)
                {
                    builder.OpenElement(63, "button");
                    builder.AddAttribute(64, "type", "button");
                    builder.AddAttribute(65, "class", "abtn");
                    builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { RemoveConversionBatch(row); }));
                    builder.AddContent(67, "Remove");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.OpenElement(68, "button");
            builder.AddAttribute(69, "type", "button");
            builder.AddAttribute(70, "class", "abtn");
            builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddConversionBatch));
            builder.AddContent(72, "+ Add batch");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// One clickable line for piece-tracked items. It opens scanning while pieces can still be
        /// added, and the number lookup once the item's pieces are settled.
        /// </summary>
        private void RenderSerialLine(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            // Scanning applies to a new item, saved stock that still needs numbers, or pieces
            // found in the shop. Every other saved item gets the lookup view.
            if (_editing.Id == 0 || NeedsNumberAllocation || FindingPieces)
            {
                var ready = _openingPieces.Count;
                builder.OpenElement(0, "button");
                builder.AddAttribute(1, "type", "button");
                builder.AddAttribute(2, "id", "itemSerialLine");
                builder.AddAttribute(3, "class", "serialline " + (ready > 0 ? "ready" : ""));
                builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenOpeningPanel));
                builder.AddMarkupContent(5, "<span class=\"sl-ic\">▥</span>");
                builder.OpenElement(6, "span");
                builder.AddAttribute(7, "class", "sl-txt");
                builder.OpenElement(8, "b");
                // The bold text counts pieces waiting in _openingPieces, for example "3 pieces
                // ready · not saved yet", with the word from PieceWord. With none waiting it reads
                // as phones or pieces already in the shop.
                builder.AddContent(9, ready > 0
                    ? $"{ready} {PieceWord(ready)} ready · not saved yet"
                    : (IsImei ? "Phones" : "Pieces") + " already in the shop");
                builder.CloseElement();
                builder.OpenElement(10, "small");
                // The small text is chosen in order. Pending number allocation asks for every
                // saved unit, using _savedStockQty with no decimals. Otherwise waiting pieces get
                // the save note, and an empty list gets the optional note.
                builder.AddContent(11, NeedsNumberAllocation
                    ? UiLocalizer.BilingualFormat("TrackFix_ScanAll", null, new object[] { $"{_savedStockQty:0}" })
                    : ready > 0 ? "Saved with the item, dated today, at the purchase cost."
                    : "Optional. Scan them now, or they come in on a purchase bill.");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(12, "span");
                builder.AddAttribute(13, "class", "sl-go");
                builder.AddContent(14, ready > 0 ? "Edit →" : IsImei ? "Scan phones →" : "Scan pieces →");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                // SerialCounts gives pieces in stock and pieces gone. With 4 and 6 the line reads
                // "4 in stock", then "10 in all · 6 sold or gone".
                var (inStock, gone) = SerialCounts;
                builder.OpenElement(15, "button");
                builder.AddAttribute(16, "type", "button");
                builder.AddAttribute(17, "id", "itemSerialLine");
                builder.AddAttribute(18, "class", "serialline");
                builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenLookupPanel));
                builder.AddMarkupContent(20, "<span class=\"sl-ic\">▥</span>");
                builder.OpenElement(21, "span");
                builder.AddAttribute(22, "class", "sl-txt");
                builder.OpenElement(23, "b");
                builder.AddContent(24, inStock);
                builder.AddContent(25, " in stock");
                builder.CloseElement();
                builder.OpenElement(26, "small");
                builder.AddContent(27, inStock + gone);
                builder.AddMarkupContent(28, " in all · ");
                builder.AddContent(29, gone);
                builder.AddContent(30, " sold or gone");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(31, "span");
                builder.AddAttribute(32, "class", "sl-go");
                builder.AddContent(33, UiLocalizer.Bilingual("Serial_ViewNumbers", null));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseRegion();
        }

        // Stock moves through purchases, sales, returns and adjustments; only the expiry can be corrected here.
        private void RenderBatchCard(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "batchcard");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "cardhead");
            builder.AddMarkupContent(4, "<h3>Batches · बैच</h3>");
            builder.OpenElement(5, "label");
            builder.AddAttribute(6, "class", "depletedtog");
            builder.OpenElement(7, "input");
            builder.AddAttribute(8, "type", "checkbox");
            // The checkbox shows _batchIncludeDepleted, and ToggleBatchDepleted decides what a
            // change does.
            builder.AddAttribute(9, "checked", _batchIncludeDepleted);
            builder.AddAttribute(10, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleBatchDepleted));
            builder.CloseElement();
            builder.AddMarkupContent(11, " Show sold-out · बिके हुए दिखाएँ");
            builder.CloseElement();
            builder.CloseElement();

            // With no rows, a single note replaces both the table and the card list.
            if (_batchRows.Count == 0)
            {
                builder.AddMarkupContent(12, "<div class=\"batchempty\">No batches yet — they appear after a purchase. · अभी कोई बैच नहीं — खरीद के बाद बनेंगे।</div>");
            }
            else
            {
                builder.OpenElement(13, "div");
                builder.AddAttribute(14, "class", "batchtblwrap");
                builder.OpenElement(15, "table");
                builder.AddAttribute(16, "class", "batchtbl");
                builder.OpenElement(17, "thead");
                builder.OpenElement(18, "tr");
                builder.AddMarkupContent(19, "<th class=\"l\">Batch<br><span class=\"hi\">बैच</span></th>"
                    + "<th class=\"l\">Expiry<br><span class=\"hi\">एक्सपायरी</span></th>"
                    + "<th>Days left<br><span class=\"hi\">दिन बचे</span></th>"
                    + "<th>Received<br><span class=\"hi\">आया</span></th>"
                    + "<th>Sold<br><span class=\"hi\">बिका</span></th>"
                    + "<th>Balance<br><span class=\"hi\">बचा</span></th>");
                // The cost column is added in the header here and in each row below under the same
                // CanSeeStockCost check, so the columns stay aligned.
                if (CanSeeStockCost)
                {
                    builder.AddMarkupContent(20, "<th>Cost ₹<br><span class=\"hi\">खरीद</span></th>");
                }
                builder.AddMarkupContent(21, "<th>MRP ₹</th><th>Sells ₹<br><span class=\"hi\">बिक्री</span></th>");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(22, "tbody");
                foreach (var row in _batchRows)
                {
                    var batch = row;
                    builder.OpenElement(23, "tr");
                    // Expired and depleted are independent flags, so a row can carry both classes.
                    builder.AddAttribute(24, "class", (batch.Expired ? "expired" : "") + " " + (batch.Depleted ? "depleted" : ""));
                    builder.OpenElement(25, "td");
                    builder.AddAttribute(26, "class", "l");
                    builder.OpenElement(27, "b");
                    builder.AddContent(28, batch.BatchNumber);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(29, "td");
                    builder.AddAttribute(30, "class", "l");
                    RenderExpiryButton(builder, 31, batch);
                    builder.CloseElement();
                    builder.OpenElement(32, "td");
                    builder.AddAttribute(33, "class", "num");
                    // Expired wins over the day count. A batch with no DaysLeft shows a dash.
                    builder.AddContent(34, batch.Expired ? "Expired" : batch.DaysLeft?.ToString() ?? "—");
                    builder.CloseElement();
                    builder.OpenElement(35, "td");
                    builder.AddAttribute(36, "class", "num");
                    builder.AddContent(37, batch.ReceivedText);
                    builder.CloseElement();
                    builder.OpenElement(38, "td");
                    builder.AddAttribute(39, "class", "num");
                    builder.AddContent(40, batch.SoldText);
                    builder.CloseElement();
                    builder.OpenElement(41, "td");
                    builder.AddAttribute(42, "class", "num");
                    builder.OpenElement(43, "b");
                    builder.AddContent(44, batch.BalanceText);
                    builder.CloseElement();
                    builder.CloseElement();
                    if (CanSeeStockCost)
                    {
                        builder.OpenElement(45, "td");
                        builder.AddAttribute(46, "class", "num");
                        builder.AddContent(47, Money(batch.DisplayCost));
                        builder.CloseElement();
                    }
                    builder.OpenElement(48, "td");
                    builder.AddAttribute(49, "class", "num");
                    builder.AddContent(50, Money(batch.DisplayMrp));
                    builder.CloseElement();
                    builder.OpenElement(51, "td");
                    builder.AddAttribute(52, "class", "num");
                    builder.OpenElement(53, "b");
                    builder.AddContent(54, Money(batch.DisplaySell));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // Narrow screens: the same rows as cards.
                builder.OpenElement(55, "div");
                builder.AddAttribute(56, "class", "batchsummarylist");
                // The same _batchRows are written a second time as cards, and both forms are
                // always present in the markup.
                foreach (var row in _batchRows)
                {
                    var batch = row;
                    builder.OpenElement(57, "div");
                    builder.AddAttribute(58, "class", "batchsummary " + (batch.Expired ? "expired" : "") + " " + (batch.Depleted ? "depleted" : ""));
                    builder.OpenElement(59, "div");
                    builder.AddAttribute(60, "class", "batchsummarymain");
                    builder.OpenElement(61, "div");
                    builder.AddMarkupContent(62, "<small>Batch · बैच</small>");
                    builder.OpenElement(63, "b");
                    builder.AddContent(64, batch.BatchNumber);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(65, "div");
                    builder.AddMarkupContent(66, "<small>Expiry · एक्सपायरी</small>");
                    RenderExpiryButton(builder, 67, batch);
                    builder.CloseElement();
                    builder.OpenElement(68, "div");
                    builder.AddMarkupContent(69, "<small>Available · बचा</small>");
                    builder.OpenElement(70, "b");
                    builder.AddContent(71, batch.BalanceText);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(72, "div");
                    builder.AddAttribute(73, "class", "batchsummarymeta");
                    builder.OpenElement(74, "span");
                    builder.AddContent(75, "Received ");
                    builder.AddContent(76, batch.ReceivedText);
                    builder.CloseElement();
                    builder.OpenElement(77, "span");
                    builder.AddContent(78, "Sold ");
                    builder.AddContent(79, batch.SoldText);
                    builder.CloseElement();
                    builder.OpenElement(80, "span");
                    // The card text follows the table's order of checks, but a missing day count
                    // reads "No expiry" instead of a dash.
                    builder.AddContent(81, batch.Expired ? "Expired" : batch.DaysLeft is int daysLeft ? $"{daysLeft} days left" : "No expiry");
                    builder.CloseElement();
                    if (CanSeeStockCost)
                    {
                        builder.OpenElement(82, "span");
                        builder.AddContent(83, "Cost ");
                        builder.AddContent(84, Money(batch.DisplayCost));
                        builder.CloseElement();
                    }
                    builder.OpenElement(85, "span");
                    builder.AddContent(86, "MRP ");
                    builder.AddContent(87, Money(batch.DisplayMrp));
                    builder.CloseElement();
                    builder.OpenElement(88, "span");
                    builder.AddContent(89, "Sells ");
                    builder.AddContent(90, Money(batch.DisplaySell));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Expiry cell as a button that opens the correction dialog for this batch. It is used by
        /// both the table and the card list.
        /// </summary>
        private void RenderExpiryButton(RenderTreeBuilder builder, int sequence, BatchCardRow batch)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", "button");
            builder.AddAttribute(2, "class", "idlink");
            builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { OpenExpiryFix(batch); }));
            builder.AddAttribute(4, "title", "Correct this expiry · एक्सपायरी सुधारें");
            // Shown as MM/yyyy. A batch with no expiry shows a dash, but the button still opens
            // the correction dialog.
            builder.AddContent(5, batch.Expiry?.ToString("MM/yyyy") ?? "—");
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Bottom action bar. It holds Save (with a piece count), a scan or view-numbers button for
        /// piece items, New, Import, GST review, the lifecycle button for saved items, and Back to
        /// list.
        /// </summary>
        private void RenderActions(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "actions2 itemacts");
            if (_editing != null)
            {
                builder.OpenElement(2, "button");
                builder.AddAttribute(3, "class", "abtn primary");
                // Save is disabled in list mode and whenever CanSave is false. Ctrl+S is only a
                // label here.
                builder.AddAttribute(4, "disabled", _mode == FormMode.List || !CanSave);
                builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Save(); }));
                builder.AddMarkupContent(6, "<kbd>Ctrl+S</kbd> ");
                // When pieces are saved along with the item, the label names them, for example
                // "Save item + 3 pieces".
                builder.AddContent(7, SaveWithPieces ? $"Save item + {_openingPieces.Count} {PieceWord(_openingPieces.Count)}" : "Save");
                builder.CloseElement();

                // Scan pieces opens the panel straight from the form.
                if (_mode != FormMode.List && IsSerial)
                {
                    // Uses the same three cases as the serial line: new item, numbers still to
                    // allocate, or found pieces open the opening panel. Every other saved item
                    // opens the lookup with its in-stock count.
                    if (_editing.Id == 0 || NeedsNumberAllocation || FindingPieces)
                    {
                        builder.OpenElement(8, "button");
                        builder.AddAttribute(9, "id", "itemScanPieces");
                        builder.AddAttribute(10, "type", "button");
                        builder.AddAttribute(11, "class", "abtn piecesbtn " + (_openingPieces.Count > 0 ? "ready" : ""));
                        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenOpeningPanel));
                        builder.AddMarkupContent(13, "▥ ");
                        builder.AddContent(14, ScanButtonText);
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(15, "button");
                        builder.AddAttribute(16, "id", "itemScanPieces");
                        builder.AddAttribute(17, "type", "button");
                        builder.AddAttribute(18, "class", "abtn piecesbtn");
                        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenLookupPanel));
                        builder.AddMarkupContent(20, "▥ View numbers · ");
                        builder.AddContent(21, SerialCounts.Item1);
                        builder.AddContent(22, " in stock");
                        builder.CloseElement();
                    }
                }
            }

            builder.OpenElement(23, "button");
            builder.AddAttribute(24, "id", "itemNew");
            builder.AddAttribute(25, "class", "abtn");
            // New and Import both need Items Create. Import also needs the host to provide
            // ImportItems.
            builder.AddAttribute(26, "disabled", !Session.Can("Items", PermissionAction.Create));
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewItem));
            builder.AddMarkupContent(28, "<kbd>Ctrl+N</kbd> New");
            builder.CloseElement();

            builder.OpenElement(29, "button");
            builder.AddAttribute(30, "id", "itemImport");
            builder.AddAttribute(31, "class", "abtn hot");
            builder.AddAttribute(32, "disabled", !Session.Can("Items", PermissionAction.Create) || Host?.ImportItems == null);
            builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportExcel));
            builder.AddMarkupContent(34, "↑ <span class=\"lg\">Import Excel</span><span class=\"sm\">Import</span>");
            builder.CloseElement();

            builder.OpenElement(35, "button");
            builder.AddAttribute(36, "id", "itemGstReview");
            builder.AddAttribute(37, "class", "abtn");
            // GST review needs Items Edit and a host OpenItemGstReview callback. Otherwise the
            // button stays visible but disabled.
            builder.AddAttribute(38, "disabled", !Session.Can("Items", PermissionAction.Edit) || Host?.OpenItemGstReview == null);
            builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenGstReview));
            builder.AddAttribute(40, "title", "Find items whose Selling Price would charge GST twice on a printed MRP, and fix them together · MRP पर दोबारा GST लगने वाले माल एक साथ ठीक करें");
            builder.AddMarkupContent(41, "<span class=\"lg\">Check GST in prices</span><span class=\"sm\">Check GST</span>");
            builder.CloseElement();

            // The lifecycle button appears only for saved items (Id above 0). Its text, hint and
            // danger style come from the Lifecycle properties.
            if (_editing?.Id > 0)
            {
                builder.OpenElement(42, "button");
                builder.AddAttribute(43, "id", "itemLifecycle");
                builder.AddAttribute(44, "class", "abtn " + (LifecycleButtonIsDanger ? "danger" : ""));
                // Locked while the record shows unsaved edits, as well as when CanChangeLifecycle
                // is false.
                builder.AddAttribute(45, "disabled", !CanChangeLifecycle || _state == RecState.Edited);
                builder.AddAttribute(46, "title", LifecycleButtonHint);
                builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenLifecycleConfirm));
                builder.AddContent(48, LifecycleButtonText);
                builder.CloseElement();
            }

            builder.AddMarkupContent(49, "<span class=\"sp\"></span>");
            builder.OpenElement(50, "button");
            builder.AddAttribute(51, "class", "abtn");
            // Back to list goes through GuardExit, which receives the switch to list mode as its
            // action.
            builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { GuardExit(() => SetMode(FormMode.List)); }));
            builder.AddMarkupContent(53, "<kbd>Esc</kbd> Back to list");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// HSN or SAC search overlay. It has a query box, a prompt until the query is long enough,
        /// a no-match message, or a results table where a click on a row picks that code.
        /// </summary>
        private void RenderHsnFinder(RenderTreeBuilder builder, int sequence)
        {
            if (!_hsnFinder)
            {
                return;
            }

            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "scrim");
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseHsnFinder));
            builder.OpenElement(3, "section");
            builder.AddAttribute(4, "class", "bulkcolpanel hsnfinder");
            builder.AddAttribute(5, "role", "dialog");
            builder.AddAttribute(6, "aria-modal", "true");
            builder.AddAttribute(7, "aria-labelledby", "hsnFinderTitle");
            builder.AddEventStopPropagationAttribute(8, "onclick", true);

            builder.OpenElement(9, "header");
            builder.OpenElement(10, "div");
            builder.OpenElement(11, "h2");
            builder.AddAttribute(12, "id", "hsnFinderTitle");
            // ?? binds tighter than ?:, so this reads (IsService ?? false). With no item open the
            // title falls back to the HSN wording.
            builder.AddContent(13, _editing?.IsService ?? false ? "Find a SAC code" : "Find an HSN code");
            builder.CloseElement();
            builder.OpenElement(14, "p");
            builder.AddContent(15, HsnFinderLead);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(16, "button");
            builder.AddAttribute(17, "class", "x");
            builder.AddAttribute(18, "data-modal-close");
            builder.AddAttribute(19, "aria-label", "Close");
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseHsnFinder));
            builder.AddMarkupContent(21, "×");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "hsnsearch");
            builder.OpenElement(24, "input");
            builder.AddAttribute(25, "id", "hsnFinderQuery");
            builder.AddAttribute(26, "autocomplete", "off");
            builder.AddAttribute(27, "value", _hsnQuery);
            builder.AddAttribute(28, "placeholder", "e.g. 1006 — or: basmati rice");
            builder.AddAttribute(29, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                // Each keystroke stores the query and calls MatchHsn at once. A null value becomes
                // an empty string.
                _hsnQuery = e.Value?.ToString() ?? string.Empty;
                MatchHsn();
            }));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "hsnresults");
            // Fewer than two characters after trimming shows the prompt. "1" or " 1 " prompts,
            // while "10" shows matches.
            if (_hsnQuery.Trim().Length < 2)
            {
                builder.AddMarkupContent(32, "<p class=\"hsnempty\">Type at least two characters — a number to match the code, or a word to match what the item is. · कोड के अंक या माल का नाम लिखें।</p>");
            }
            else if (_hsnMatches.Count == 0)
            {
                builder.OpenElement(33, "p");
                builder.AddAttribute(34, "class", "hsnempty");
                builder.AddMarkupContent(35, "Nothing matched “");
                builder.AddContent(36, _hsnQuery);
                builder.AddMarkupContent(37, "”. Try a shorter word, or the first digits of the code. · कुछ नहीं मिला।");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(38, "table");
                builder.OpenElement(39, "tbody");
                foreach (var hit in _hsnMatches)
                {
                    var pick = hit;
                    builder.OpenElement(40, "tr");
                    // The click handler is on the row. The Use button inside has none of its own,
                    // so its click bubbles to the row and picks the same code.
                    builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { PickHsn(pick); }));
                    builder.OpenElement(42, "td");
                    builder.AddAttribute(43, "class", "hsncode");
                    builder.AddContent(44, hit.Code);
                    builder.CloseElement();
                    builder.OpenElement(45, "td");
                    builder.AddContent(46, hit.Description);
                    builder.CloseElement();
                    builder.AddMarkupContent(47, "<td class=\"hsnuse\"><button type=\"button\" class=\"tb\">Use</button></td>");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(48, "footer");
            builder.AddMarkupContent(49, "<span class=\"spacer\"></span>");
            builder.OpenElement(50, "button");
            builder.AddAttribute(51, "class", "ghost");
            builder.AddAttribute(52, "data-modal-close");
            builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseHsnFinder));
            builder.AddMarkupContent(54, "Close · बंद");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Hands the chosen batch to ExpiryFixDialog while _expiryFix is set. Corrections come back
        /// to ExpiryCorrected and a cancel to CloseExpiryFix.
        /// </summary>
        private void RenderExpiryFix(RenderTreeBuilder builder, int sequence)
        {
            if (_expiryFix is not { } expiryFix)
            {
                return;
            }

            builder.OpenRegion(sequence);
            builder.OpenComponent<ExpiryFixDialog>(0);
            // The dialog rows are built from the captured batch by ExpiryFixRows. The source label
            // names this screen's batch card.
            builder.AddComponentParameter(1, "Rows", ExpiryFixRows(expiryFix));
            builder.AddComponentParameter(2, "SourceScreen", "Item Master batch card");
            builder.AddComponentParameter(3, "OnCorrected", EventCallback.Factory.Create<ExpiredBatchOnBill>(this, ExpiryCorrected));
            builder.AddComponentParameter(4, "OnCancel", EventCallback.Factory.Create(this, CloseExpiryFix));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        // One panel, two jobs: opening stock rides the item's save; lookup shows the pieces on hand.
        private void RenderSerialPanel(RenderTreeBuilder builder, int sequence)
        {
            // Needs both a panel mode and an open item, because the panel reads the item's name,
            // tracking, barcode and second-IMEI flag.
            if (_panel is not { } panelStep || _editing is null)
            {
                return;
            }

            builder.OpenRegion(sequence);
            builder.OpenComponent<SerialPanel>(0);
            builder.AddComponentParameter(1, "Mode", panelStep);
            builder.AddComponentParameter(2, "ItemName", _editing.ItemName);
            builder.AddComponentParameter(3, "Tracking", _editing.SerialTracking);
            // Context is given only for opening stock. Numbers still to allocate read "existing
            // stock", found pieces read "found in the shop", and a new item reads "opening stock".
            builder.AddComponentParameter(4, "Context", panelStep == SerialPanel.SerialPanelMode.Inward
                ? (NeedsNumberAllocation ? "existing stock" : FindingPieces ? "found in the shop" : "opening stock")
                : null);
            // The panel is given the same _openingPieces list object, and PiecesChanged re-renders
            // this component so counts such as the Save label follow it.
            builder.AddComponentParameter(5, "Pieces", _openingPieces);
            builder.AddComponentParameter(6, "PiecesChanged", EventCallback.Factory.Create(this, StateHasChanged));
            builder.AddComponentParameter(7, "ProductBarcode", _editing.Barcode);
            builder.AddComponentParameter(8, "AskSecondImei", _editing.AskSecondImei);
            builder.AddComponentParameter(9, "AskSecondImeiChanged", EventCallback.Factory.Create<bool>(this, value =>
            {
                // The second-IMEI toggle writes through Set into _editing.AskSecondImei, so it is
                // part of the item's own edits.
                Set(() => _editing.AskSecondImei = value);
            }));
            builder.AddComponentParameter(10, "Available", _panelInStock);
            builder.AddComponentParameter(11, "Gone", _panelGone);
            builder.AddComponentParameter(12, "OnStory", EventCallback.Factory.Create<int>(this, ShowStory));
            builder.AddComponentParameter(13, "OnClose", EventCallback.Factory.Create(this, ClosePanel));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// History overlay for one serial number, shown while _story is set. It lists the number or
        /// IMEI pair, each dated step with its party and document, and the warranty end if there is
        /// one.
        /// </summary>
        private void RenderSerialStory(RenderTreeBuilder builder, int sequence)
        {
            if (_story is not { } story)
            {
                return;
            }

            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "scrim");
            // Clicking the scrim or the Close button clears _story, and the re-render that follows
            // the callback removes the overlay.
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _story = null; }));
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "askbox");
            builder.AddAttribute(5, "id", "serialStory");
            builder.AddEventStopPropagationAttribute(6, "onclick", true);
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "ch");
            builder.AddContent(9, story.ItemName);
            builder.CloseElement();

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "cbody");
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "crow");
            builder.OpenElement(14, "span");
            // A second number switches the label to IMEI and shows both, for example "A / B". A
            // single number is labelled Number.
            builder.AddContent(15, story.Number2 == null ? "Number" : "IMEI");
            builder.CloseElement();
            builder.OpenElement(16, "b");
            builder.AddAttribute(17, "class", "snp-num");
            builder.AddContent(18, story.Number);
            builder.AddContent(19, story.Number2 == null ? "" : " / " + story.Number2);
            builder.CloseElement();
            builder.CloseElement();
            foreach (var hop in story.Steps)
            {
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "crow");
                builder.OpenElement(22, "span");
                builder.AddContent(23, StepWord(hop.Kind));
                builder.CloseElement();
                builder.OpenElement(24, "b");
                // Each step shows its StepWord and its date as dd-MM-yyyy, then the party and
                // document when they have text.
                builder.AddContent(25, hop.Date.ToString("dd-MM-yyyy"));
                builder.AddContent(26, string.IsNullOrWhiteSpace(hop.PartyName) ? "" : " · " + hop.PartyName);
                // The "OPENING" document marker is hidden like a blank one, so opening stock steps
                // show only date and party.
                builder.AddContent(27, string.IsNullOrWhiteSpace(hop.DocumentNumber) || hop.DocumentNumber == "OPENING" ? "" : " · " + hop.DocumentNumber);
                builder.CloseElement();
                builder.CloseElement();
            }
            // The warranty row appears only when WarrantyTill holds a date.
            if (story.WarrantyTill is DateTime till)
            {
                builder.OpenElement(28, "div");
                builder.AddAttribute(29, "class", "crow");
                builder.AddMarkupContent(30, "<span>Warranty</span>");
                builder.OpenElement(31, "b");
                builder.AddContent(32, "till ");
                builder.AddContent(33, till.ToString("dd-MM-yyyy"));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "cact");
            builder.OpenElement(36, "button");
            builder.AddAttribute(37, "type", "button");
            builder.AddAttribute(38, "class", "abtn primary");
            builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _story = null; }));
            builder.AddMarkupContent(40, "<kbd>Esc</kbd> Close");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }
    }
}

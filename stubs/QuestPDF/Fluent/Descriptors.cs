/*
 * Replaces QuestPDF's column, row, table and text descriptors and its text style extensions: the
 * objects the callers' lambdas receive to add items, cells and styled spans.
 */
using QuestPDF.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class ColumnDescriptor
{
    readonly Column column;

    internal ColumnDescriptor(Column column) => this.column = column;

    public IContainer Item()
    {
        var slot = new Slot();
        column.Items.Add(slot);
        return slot;
    }
}

public sealed class RowDescriptor
{
    readonly Row row;

    internal RowDescriptor(Row row) => this.row = row;

    /// <summary>A share of the width the constant items leave.</summary>
    public IContainer RelativeItem(float size = 1) => Add(new Track(size, true));

    public IContainer ConstantItem(float size) => Add(new Track(size, false));

    IContainer Add(Track track)
    {
        var slot = new Slot();
        row.Items.Add((track, slot));
        return slot;
    }
}

public sealed class TableDescriptor
{
    readonly Table table;

    internal TableDescriptor(Table table) => this.table = table;

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) =>
        handler(new TableColumnsDefinitionDescriptor(table.Columns));

    /// <summary>Header rows, drawn again on every page the table reaches.</summary>
    public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(table.HeaderCells));

    /// <summary>
    /// Here a cell is a plain slot with no position or span settings. QuestPDF's Cell returns a
    /// container that can also set Row, Column, RowSpan and ColumnSpan.
    /// </summary>
    public IContainer Cell() => new TableCellDescriptor(table.Cells).Cell();
}

public sealed class TableColumnsDefinitionDescriptor
{
    readonly List<Track> columns;

    internal TableColumnsDefinitionDescriptor(List<Track> columns) => this.columns = columns;

    public void ConstantColumn(float width) => columns.Add(new Track(width, false));

    public void RelativeColumn(float size = 1) => columns.Add(new Track(size, true));
}

public sealed class TableCellDescriptor
{
    readonly List<Element> cells;

    internal TableCellDescriptor(List<Element> cells) => this.cells = cells;

    public IContainer Cell()
    {
        var slot = new Slot();
        cells.Add(slot);
        return slot;
    }
}

public sealed class TextDescriptor
{
    readonly TextBlock block;

    internal TextDescriptor(TextBlock block) => this.block = block;

    public TextSpanDescriptor Span(string? text) => Add(new TextSpan { Text = text ?? "" });

    public TextSpanDescriptor CurrentPageNumber() => Add(new TextSpan { PageText = p => p.Number.ToString() });

    public TextSpanDescriptor TotalPages() => Add(new TextSpan { PageText = p => p.Total.ToString() });

    TextSpanDescriptor Add(TextSpan span)
    {
        block.Spans.Add(span);
        return new TextSpanDescriptor(span);
    }
}

/// <summary>Styles one span; each call changes the span and returns the same descriptor.</summary>
public sealed class TextSpanDescriptor
{
    readonly TextSpan span;

    internal TextSpanDescriptor(TextSpan span) => this.span = span;

    public TextSpanDescriptor FontSize(float value) => Set(span.Style with { Size = value });

    public TextSpanDescriptor Bold() => Set(span.Style with { Weight = 700 });

    public TextSpanDescriptor SemiBold() => Set(span.Style with { Weight = 600 });

    public TextSpanDescriptor Italic() => Set(span.Style with { Italic = true });

    public TextSpanDescriptor FontColor(string color) => Set(span.Style with { Color = color });

    TextSpanDescriptor Set(TextStyle style)
    {
        span.Style = style;
        return this;
    }
}

public static class TextStyleExtensions
{
    public static TextStyle FontSize(this TextStyle style, float value) => style with { Size = value };

    /// <summary>Families in order of preference: each character takes the first that has it.</summary>
    public static TextStyle FontFamily(this TextStyle style, params string[] values) => style with { Families = values };
}

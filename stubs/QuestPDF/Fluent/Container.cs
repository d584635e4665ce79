/*
 * Replaces QuestPDF's container extensions: each call puts one element into the slot it is called
 * on and, for the sizing, spacing and decorating calls, hands back the slot inside that element.
 */
using QuestPDF.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

/// <summary>
/// Every call casts the container to Slot and sets that slot's Child, which replaces anything put
/// there before. The wrapping calls return the wrapper's Inner slot, and BorderColor goes back
/// through that slot's Owner to colour the Decoration created by the call before it.
/// </summary>
public static class ContainerExtensions
{
    static T Put<T>(IContainer container, T element) where T : Element
    {
        ((Slot)container).Child = element;
        return element;
    }

    static IContainer Wrap(IContainer container, Wrapper wrapper) => Put(container, wrapper).Inner;

    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

    public static IContainer Element(this IContainer container, Func<IContainer, IContainer> handler) => handler(container);

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler) =>
        handler(new ColumnDescriptor(Put(container, new Column())));

    public static void Row(this IContainer container, Action<RowDescriptor> handler) =>
        handler(new RowDescriptor(Put(container, new Row())));

    public static void Table(this IContainer container, Action<TableDescriptor> handler) =>
        handler(new TableDescriptor(Put(container, new Table())));

    public static TextSpanDescriptor Text(this IContainer container, string? text) =>
        new TextDescriptor(Put(container, new TextBlock())).Span(text);

    public static void Text(this IContainer container, Action<TextDescriptor> handler) =>
        handler(new TextDescriptor(Put(container, new TextBlock())));

    public static void Image(this IContainer container, byte[] imageData) => Put(container, new Picture(imageData));

    public static IContainer Padding(this IContainer container, float value) => Wrap(container, new Padding(value, value, value, value));

    public static IContainer PaddingTop(this IContainer container, float value) => Wrap(container, new Padding(0, value, 0, 0));

    public static IContainer PaddingBottom(this IContainer container, float value) => Wrap(container, new Padding(0, 0, 0, value));

    public static IContainer PaddingRight(this IContainer container, float value) => Wrap(container, new Padding(0, 0, value, 0));

    public static IContainer PaddingVertical(this IContainer container, float value) => Wrap(container, new Padding(0, value, 0, value));

    public static IContainer AlignCenter(this IContainer container) => Wrap(container, new Align(0.5f, null));

    public static IContainer AlignRight(this IContainer container) => Wrap(container, new Align(1f, null));

    public static IContainer AlignMiddle(this IContainer container) => Wrap(container, new Align(null, 0.5f));

    public static IContainer Width(this IContainer container, float value) => Wrap(container, new Extent(value, null));

    public static IContainer Height(this IContainer container, float value) => Wrap(container, new Extent(null, value));

    public static IContainer Border(this IContainer container, float value) =>
        Wrap(container, new Decoration { Left = value, Top = value, Right = value, Bottom = value });

    public static IContainer BorderTop(this IContainer container, float value) => Wrap(container, new Decoration { Top = value });

    public static IContainer BorderBottom(this IContainer container, float value) => Wrap(container, new Decoration { Bottom = value });

    /// <summary>Colours the border set by the call just before.</summary>
    public static IContainer BorderColor(this IContainer container, string color)
    {
        if (((Slot)container).Owner is Decoration { HasBorder: true } border) border.Color = color;
        return container;
    }

    public static IContainer Background(this IContainer container, string color) => Wrap(container, new Decoration { Fill = color });

    public static LineDescriptor LineHorizontal(this IContainer container, float size) => new(Put(container, new Line(size)));
}

public sealed class LineDescriptor
{
    readonly Line line;

    internal LineDescriptor(Line line) => this.line = line;

    public LineDescriptor LineColor(string color)
    {
        line.Color = color;
        return this;
    }
}

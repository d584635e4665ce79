using Meltedex.Billing.Core;

namespace Meltedex.Billing.Tests;

public class DocumentNumberingTests
{
    [Fact]
    public void A_typed_number_lands_on_the_stored_one_whatever_its_separators_and_padding()
    {
        var series = new[] { new DocumentSeriesShape("SO/26/", "") };
        var typed = DocumentNumbering.Split("so-26-0042", series)!;
        var stored = DocumentNumbering.Split("SO/26/00042", series)!;

        Assert.Equal(new DocumentNumberParts("SO26", 42, ""), stored);
        Assert.True(DocumentNumbering.Shortens(typed, stored));
        Assert.False(DocumentNumbering.Shortens(DocumentNumbering.Split("SO-26-0043", series)!, stored));
        Assert.Null(DocumentNumbering.Split("INV-A"));
    }
}

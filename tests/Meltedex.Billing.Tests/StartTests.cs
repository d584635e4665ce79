using Meltedex.Billing.Services;

namespace Meltedex.Billing.Tests;

[Collection("LicenseRuntime")]
public sealed class StartTests
{
    [Fact]
    public void A_new_firm_opens_as_Program_opens_it_with_the_owner_signed_in()
    {
        using var books = new TestBooks();
        var session = books.Get<AppSession>();
        Assert.True(session.IsLoggedIn);
        Assert.Equal("Test Traders", session.CurrentCompany!.Name);
        Assert.True(session.CurrentFinancialYear!.IsCurrent);
    }
}

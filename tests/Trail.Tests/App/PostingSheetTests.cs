using Trail.Engine.Ledger;
using TrailApp.ViewModels;
using Xunit;

namespace Trail.Tests.App;

/// <summary>The posting sheet as the ledger opens it for a new entry.</summary>
public sealed class PostingSheetTests
{
    [Fact]
    public void ANewEntrySaysItsJournalAtOnce()
    {
        var sheet = new PostingSheetViewModel(() => Task.CompletedTask);
        sheet.OpenNew(new LedgerData([new Account { Number = 1020, Title = "Bank", Kind = AccountKind.Asset }], []), "2031-05-04");
        Assert.Contains("2031-05", sheet.JournalText);
        Assert.False(sheet.Unsaved.HasChanges);
    }
}

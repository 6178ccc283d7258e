/*
 * Pairs a search item with a module name and passes through the item's title and detail.
 */
using Trail.Engine.Search;

namespace TrailApp.ViewModels;

public record SearchResult(SearchItem Item, string Module)
{
    public string Title => this.Item.Title;
    public string Detail => this.Item.Detail;
}

using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TrailApp.Localization;
using TrailApp.Services;
using Trail.Data;
using Trail.Engine.Money;
using Trail.Engine.Ledger;

namespace TrailApp.ViewModels;

public partial class MoneyViewModel
{
    // The bills that settle a meal order, for the shopping screen
    public IReadOnlyList<SettlingBill> BillsForMealOrder(string path)
    {
        var purchase = _mealPurchases.FirstOrDefault(p => p.Path == path);
        // An unknown path gives an empty list, not null.
        return purchase is null ? [] : SettlingBill.For(purchase.Record, _bills);
    }

    public bool BillForMealOrder(string path)
    {
        // False both when read-only and when the path is not a meal order of the last load.
        if (!CanEdit || _mealPurchases.FirstOrDefault(p => p.Path == path) is not { } purchase) return false;
        Bill.OpenFromPurchase(_context, purchase);
        return true;
    }

    /// <summary>The product book the last load read; the purchase form reads it.</summary>
    public StoredProducts ProductsHeld => _products;

    // The groups to pick from: every group first, then each named group,
    // then the ungrouped when there are any. The choice is kept where it
    // still names a group, else it goes back to every group
    private void FillProductGroups()
    {
        // The choice is taken before the list is rebuilt, so it can be found again afterwards.
        string chosen = ProductGroup?.Value ?? "";
        // Groups are trimmed and told apart without case. The first spelling met is the one
        // listed.
        var groups = _products.Products
            .Select(p => p.Group.Trim())
            .Where(g => g.Length > 0)
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .Order(StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        var choices = new List<ParaChoice> { new ParaChoice("", Loc.T("product.allGroups")) };
        choices.AddRange(groups.Select(g => new ParaChoice(g, g)));
        if (_products.Products.Any(p => p.Group.Trim().Length == 0))
            choices.Add(new ParaChoice(NoGroup, Loc.T("product.noGroup")));

        // When the choices are unchanged (by the type's own equality) and one is selected, nothing
        // is rebuilt, so the selection stays as it is.
        if (choices.SequenceEqual(ProductGroups) && ProductGroup is not null) return;

        // Raised around the rebuild so the Clear and the new ProductGroup do not start another
        // fill; see OnProductGroupChanged.
        _fillingGroups = true;
        ProductGroups.Clear();
        foreach (var choice in choices)
            ProductGroups.Add(choice);
        // Index 0 is always the every-group choice added above, so the fallback always exists.
        ProductGroup = ProductGroups.FirstOrDefault(c => string.Equals(c.Value, chosen, StringComparison.CurrentCultureIgnoreCase))
            ?? ProductGroups[0];
        _fillingGroups = false;
    }

    // The product and package pairs the purchases have bought
    public IReadOnlySet<(Guid, string)> Bought() =>
        _purchases
            .SelectMany(p => p.Record.Items)
            .Where(i => i.Product.HasValue && i.Package is not null)
            .Select(i => (i.Product!.Value, i.Package!))
            .ToHashSet();

    private void FillProducts()
    {
        // Refreshed on each product fill, so the count follows every load and key.
        int left = Unweighed();
        ReweighText = left > 0 ? Loc.T("product.reweigh", left.ToString(Loc.Culture)) : "";
        // Groups first, so the choice read next is one the rebuilt list holds.
        FillProductGroups();
        ProductSections.Clear();
        var search = ProductSearch.Trim();
        // "" means every group; NoGroup means the products with a blank group.
        string chosen = ProductGroup?.Value ?? "";

        // Every group, the ungrouped ones, or the one group chosen
        bool InGroup(Product p) =>
            chosen.Length == 0
            || (chosen == NoGroup
                ? p.Group.Trim().Length == 0
                : string.Equals(p.Group.Trim(), chosen, StringComparison.CurrentCultureIgnoreCase));

        // A product is found by its title, its group, or the article name of any of its offers.
        var shown = _products.Products
            .Where(p => InGroup(p) &&
                        (search.Length == 0
                         || p.Title.Contains(search, StringComparison.CurrentCultureIgnoreCase)
                         || p.Group.Contains(search, StringComparison.CurrentCultureIgnoreCase)
                         || _products.Offers.Any(o => o.Product == p.Id
                            && o.ArticleName.Contains(search, StringComparison.CurrentCultureIgnoreCase))))
            .ToList();

        // "None" only when the book is empty. "None found" covers both the search and the group
        // choice.
        ProductsEmpty = _products.Products.Count == 0
            ? Loc.T("product.none")
            : shown.Count == 0 ? Loc.T("product.noneFound") : "";

        // Groups sort by name, with the ungrouped kept apart and shown last
        // as "(no group)"
        foreach (var group in shown.Where(p => !p.Retired)
                     .GroupBy(p => p.Group, StringComparer.CurrentCultureIgnoreCase)
                     .OrderBy(g => g.Key.Length == 0)
                     .ThenBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase))
            ProductSections.Add(new ProductSection(
                group.Key.Length > 0 ? group.Key : Loc.T("product.noGroup"),
                [.. group.Select(Row)]));

        // Retired products leave their groups and go together into one section, always last.
        var retired = shown.Where(p => p.Retired).ToList();
        if (retired.Count > 0)
            ProductSections.Add(new ProductSection(Loc.T("product.retiredHeading"), [.. retired.Select(Row)]));

        ProductRow Row(Product product)
        {
            // The cheapest way of buying it among its offers, named with the
            // shop's discount where the shop has one
            var offers = _products.Offers.Where(o => o.Product == product.Id).ToList();
            // Null when no offer gives a price per unit; the row then names no cheapest offer.
            var best = Trail.Engine.Money.Products.Cheapest(product, offers, _context.Home, _context.ShopOff);
            // The discount shows with at most two decimals, e.g. 12.5 as "12.5" and 10 as "10". An
            // offer with no currency is priced in the home currency.
            string cheapest =
                best is null ? "" :
                _context.ShopOff(best.Value.Offer.Company) is { } off
                    ? Loc.T("product.cheapestAfterShop", ProductWords.PerUnit(best.Value.PerUnit, best.Value.Package, best.Value.Offer.Currency ?? _context.Home), best.Value.Offer.Company, off.ToString("0.##", Loc.Culture))
                    : Loc.T("product.cheapest", ProductWords.PerUnit(best.Value.PerUnit, best.Value.Package, best.Value.Offer.Currency ?? _context.Home), best.Value.Offer.Company);

            // The sellers column names each company once, whatever its case.
            return new ProductRow(
            product,
            product.Title,
            string.Join(" · ", product.Packages.Select(ProductWords.Package)),
            cheapest,
            string.Join(", ", offers.Select(o => o.Company).Distinct(StringComparer.CurrentCultureIgnoreCase)));
        }
    }
}

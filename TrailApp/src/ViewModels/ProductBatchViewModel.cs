/*
 * Turns chosen money lines into products and binds each line to one of that product's packages.
 * Open parses each line's name into a title and package, prefills editable rows from them, and
 * lists the distinct groups of the known products. SaveAsync checks the chosen rows and groups
 * them by title. For each group it reuses a matching package or adds a new one, then adds the
 * product or updates the existing one through one writer. Open must run first, because the known
 * products and the result callback come from it.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Data;
using Trail.Engine.Money;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>Stages chosen money lines as products, each line bound to the package it was bought in.</summary>
public partial class ProductBatchViewModel : EditSheet
{
	/// <summary>
	/// Awaited last in SaveAsync, after the sheet closes and the lines are handed back.
	/// </summary>
	private readonly Func<Task> _saved;

	public ObservableCollection<ProductBatchRow> Rows { get; }

	[ObservableProperty]
	public partial string Group { get; set; }

	[ObservableProperty]
	public partial string Message { get; set; }

	/// <summary>Every known product.</summary>
	private StoredProducts _all;

	/// <summary>
	/// Set by Open; SaveAsync passes it one entry per chosen row, with the product it was saved to
	/// and the id of its package.
	/// </summary>
	private Action<IReadOnlyList<(MoneyLineViewModel Item, Product Product, string PackageId)>>? _made;

	public ProductBatchViewModel(Func<Task> saved)
	{
		_saved = saved;
		Rows = [];
		Group = "";
		Message = "";
		Groups = [];
		_all = StoredProducts.Empty;
	}

	/// <summary>
	/// The known groups, exactly once each — so one can be clicked instead of retyped.
	/// A case-insensitive distinct keeps the first spelling seen.
	/// </summary>
	[NotAnEdit]
	public ObservableCollection<string> Groups { get; }

	public void Open(IEnumerable<MoneyLineViewModel> items, StoredProducts all, Action<IReadOnlyList<(MoneyLineViewModel Item, Product Product, string PackageId)>> made)
	{
		_all = all;
		_made = made;
		Groups.Clear();
		// Blank groups are skipped, and "Food" and "food" give one entry.
		foreach (var group in all.Products.Select(p => p.Group).Where(g => g.Length > 0)
			.Distinct(StringComparer.CurrentCultureIgnoreCase).Order(StringComparer.CurrentCultureIgnoreCase))
			Groups.Add(group);
		Rows.Clear();
		foreach (var item in items)
		{
			var (title, package) = Products.FromName(item.Name);
			// For a scaled line with a price per unit, that unit's size replaces the parsed
			// package, with a count of 1.
			if (item.Scale is not null && item.PricePer?.Value is { } per)
				package = new ProductPackage("", 1, per.Size, per.Unit);
			// The parsed package fills the three boxes.
			Rows.Add(new ProductBatchRow
			{
				Item = item,
				Detail = item.Name.Trim() + (Formats.Money(item.Amount) is { Length: > 0 } cost ? $" · {cost}" : ""),
				Title = title,
				CountText = (package?.Count ?? 1).ToString(CultureInfo.InvariantCulture),
				SizeText = package?.Size.ToString("0.###", CultureInfo.InvariantCulture) ?? "",
				Unit = ProductWords.Units.FirstOrDefault(c => c.Value == package?.Unit) ?? ProductWords.Units[0],
			});
		}
		// A fresh batch starts ungrouped every time it opens.
		Group = "";
		Message = "";
		IsOpen = true;
	}

	[RelayCommand]
	private void ChooseAll()
	{
		foreach (var row in Rows) row.IsChosen = true;
	}

	/// <summary>Closes the sheet without stamping a single line.</summary>
	[RelayCommand]
	private void Cancel() => Unsaved.Leave();

	/// <summary>One sync write per group of lines sharing a title.</summary>
	[RelayCommand]
	private async Task SaveAsync()
	{
		var chosen = Rows.Where(r => r.IsChosen).ToList();
		// Checking stops at the first failing row and leaves a message; nothing is written.
		if (chosen.Count == 0) { Message = Loc.T("product.batchNone"); return; }
		foreach (var row in chosen)
		{
			if (row.Title.Trim().Length == 0) { Message = Loc.T("product.needsTitle"); return; }
			if (row.AsPackage() is null) { Message = Loc.T("product.badPackage"); return; }
		}
		var made = new List<(MoneyLineViewModel, Product, string)>();
		// One form leaves one connection — WriterFor lends the signed-in account's.
		await using (var db = AppServices.OpenDb())
		{
			// Without a writer it returns quietly, and the sheet stays open.
			if (AppServices.WriterFor(db) is not { } writer) return;
			// "Tea" and " tea " form one group, whose key is the first trimmed spelling seen.
			foreach (var group in chosen.GroupBy(r => r.Title.Trim(), StringComparer.CurrentCultureIgnoreCase))
			{
				var existing = _all.Products.FirstOrDefault(p => string.Equals(p.Title, group.Key, StringComparison.CurrentCultureIgnoreCase));
				var known = existing?.Packages ?? [];
				var packages = known.ToList();
				var bound = new Dictionary<ProductBatchRow, string>();
				foreach (var row in group)
				{
					var typed = row.AsPackage()!;
					// Ids are ignored and only count, size and unit are compared, so two rows
					// typing the same new package share one new id.
					var declared = packages.FirstOrDefault(p => p.Count == typed.Count && p.Size == typed.Size && p.Unit == typed.Unit);
					if (declared is null)
					{
						declared = typed with { Id = Guid.CreateVersion7().ToString() };
						packages.Add(declared);
					}
					bound[row] = declared.Id;
				}
				Product product;
				if (existing is null)
				{
					// Only a new product takes the sheet's group; an existing one keeps its own.
					var fresh = new Product { Title = group.Key, Group = Group.Trim(), Packages = packages };
					product = fresh with { Id = await writer.AddAsync("product", ProductStore.ProductValues(fresh)) };
				}
				else
				{
					product = existing with { Packages = packages };
					// Gets both the stored values and the values with the merged package list.
					await Writes.SaveAsync(writer, "product", existing.Id, ProductStore.ProductValues(existing), ProductStore.ProductValues(product));
				}
				foreach (var line in group) made.Add((line.Item, product, bound[line]));
			}
		}
		// Runs only after every group has been written.
		IsOpen = false;
		_made?.Invoke(made);
		await _saved();
	}
}
